/*
 * Extension helpers that build Revit PushButtonData from command types and add it to ribbon
 * panels, pulldown buttons, split buttons and two-button stacks. RvtCommandBase commands supply
 * their own label, images, tooltips and help link through GetPushButtonData, and each typed
 * RvtCommandBase overload routes through it. Add2Stack then calls AdWinUtils to restyle the
 * stacked buttons on the live ribbon.
 */
using Autodesk.Revit.UI;
using DalriVio.Commands;
using System;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace DalriVio.RevitUI;

internal static class RevitRibbonExtensions
{
    public static PushButton AddPushButton<TCommand>(this RibbonPanel panel, string buttonText)
        where TCommand : IExternalCommand, new()
    {
        var type = typeof(TCommand);
        // The command's full type name serves as both the button's internal name and the class
        // that Revit loads from the command type's assembly.
        var pushButtonData = new PushButtonData(type.FullName, buttonText, Assembly.GetAssembly(type)?.Location, type.FullName);
        return (PushButton)panel.AddItem(pushButtonData);
    }

    /// <summary>
    /// Easier way to create the PushButtonData to add to a pulldown or split button startup.
    /// It doesn't add the button to the RibbonPanel yet.
    /// </summary>
    internal static PushButtonData GetPushButtonData(this RvtCommandBase commandInstance)
    {
        var type = commandInstance.GetType();
        // The assembly path comes from App, so the command class must be in App's assembly. A null
        // ImagePath or ToolTipImagePath makes the Uri constructor throw.
        var pushButtonData = new PushButtonData(type.ToString(), commandInstance.Label, typeof(App).Assembly.Location, type.FullName)
        {
            LargeImage = new BitmapImage(new Uri(commandInstance.ImagePath, UriKind.RelativeOrAbsolute)),
            LongDescription = commandInstance.LongDescription,
            ToolTip = commandInstance.ToolTip,
            ToolTipImage = new BitmapImage(new Uri(commandInstance.ToolTipImagePath, UriKind.RelativeOrAbsolute)),
        };
        pushButtonData.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, commandInstance.ContextualHelpUrl));
        return pushButtonData;
    }

    internal static PushButton AddPushButton<TCommand>(this RibbonPanel panel)
        where TCommand : RvtCommandBase, new()
    {
        return (PushButton)panel.AddItem(new TCommand().GetPushButtonData());
    }

    /// <summary>
    /// Easier way to add a push button to a split button startup
    /// </summary>
    internal static PushButton AddPushButton<TCommand>(this PulldownButton pullDownButton)
    where TCommand : RvtCommandBase, new()
    {
        return pullDownButton.AddPushButton(new TCommand().GetPushButtonData());
    }

    public static SplitButton AddSplitButton(this RibbonPanel panel, string internalName, string buttonText)
    {
        var splitButtonData = new SplitButtonData(internalName, buttonText);
        return (SplitButton)panel.AddItem(splitButtonData);
    }

    public static void Add2Stack<TCommand1, TCommand2>(this RibbonPanel panel)
        where TCommand1 : RvtCommandBase, new()
        where TCommand2 : RvtCommandBase, new()
    {
        var itemsList = panel.AddStackedItems(new TCommand1().GetPushButtonData(), new TCommand2().GetPushButtonData());
        foreach (var item in itemsList)
        {
            // This runs after AddStackedItems so that the buttons exist on the live ribbon; each
            // one is found by the panel name and the item's internal name.
            AdWinUtils.SetStackButtonSize24AndHideText(panel.Name, item.Name);
        }
    }

    /// <param name="uri">Can be relative Uri (PackURI) like: "pack://application:,,,/RevitName;component/Resources/File.ico" </param>
    public static void SetLargeImage(this RibbonButton button, string uri)
    {
        button.LargeImage = new BitmapImage(new Uri(uri, UriKind.RelativeOrAbsolute));
    }

}
