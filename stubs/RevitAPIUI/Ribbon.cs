// Stand-in for Revit's RevitAPIUI.dll ribbon API. UIControlledApplication mirrors each tab, panel and button
// into Autodesk.Windows.ComponentManager.Ribbon with the ids Revit gives them.
using System.Windows.Media;
using AW = Autodesk.Windows;

namespace Autodesk.Revit.UI;

public enum ContextualHelpType { None, Url, ChmFile, Context, ContextId }

public class ContextualHelp(ContextualHelpType helpType, string helpPath)
{
    public ContextualHelpType HelpType { get; } = helpType;
    public string HelpPath { get; } = helpPath;
}

public abstract class RibbonItemData(string name)
{
    public string Name { get; } = name;
    public string ToolTip { get; set; }
    public string LongDescription { get; set; }
    public ImageSource ToolTipImage { get; set; }
    internal ContextualHelp Help { get; private set; }
    public void SetContextualHelp(ContextualHelp help) => Help = help;
}

public abstract class ButtonData(string name, string text) : RibbonItemData(name)
{
    private ImageSource largeImage, image;
    public string Text { get; set; } = text;
    public ImageSource LargeImage { get => largeImage; set { largeImage = value; HasImages = true; } }
    public ImageSource Image { get => image; set { image = value; HasImages = true; } }
    /// <summary>Images are WPF; a button without them is made without touching WPF.</summary>
    internal bool HasImages { get; private set; }
}

public class PushButtonData(string name, string text, string assemblyName, string className) : ButtonData(name, text)
{
    public string AssemblyName { get; } = assemblyName;
    public string ClassName { get; } = className;
}

public class PulldownButtonData(string name, string text) : ButtonData(name, text);

public class SplitButtonData(string name, string text) : PulldownButtonData(name, text);

public class RibbonItem
{
    private ContextualHelp help;
    internal AW.RibbonItem Control { get; set; }
    public string Name { get; internal set; }
    public string ItemText { get; set; }
    public string ToolTip { get; set; }
    public string LongDescription { get; set; }
    public void SetContextualHelp(ContextualHelp contextualHelp) => help = contextualHelp;
    public ContextualHelp GetContextualHelp() => help;
}

public class RibbonButton : RibbonItem
{
    public ImageSource LargeImage { get; set; }
    public ImageSource Image { get; set; }
}

public class PushButton : RibbonButton
{
    public string AssemblyName { get; internal set; }
    public string ClassName { get; internal set; }
}

public class PulldownButton : RibbonButton
{
    private readonly List<PushButton> items = [];
    internal string Prefix { get; set; }
    public PushButton AddPushButton(PushButtonData buttonData)
    {
        var button = RibbonPanel.CreateButton(buttonData, Prefix);
        items.Add(button);
        return button;
    }
    public IList<PushButton> GetItems() => items.ToList();
}

public class SplitButton : PulldownButton
{
    public bool IsSynchronizedWithCurrentItem { get; set; } = true;
}

public class RibbonPanel
{
    private readonly List<RibbonItem> items = [];
    internal RibbonPanel(AW.RibbonPanel control, string name) { Control = control; Name = name; }
    internal AW.RibbonPanel Control { get; }
    public string Name { get; }
    public bool Visible { get => Control.IsVisible; set => Control.IsVisible = value; }
    private string Prefix => "CustomCtrl_%" + Control.Source.Id;

    internal static PushButton CreateButton(PushButtonData data, string prefix)
    {
        var button = new PushButton
        {
            Name = data.Name, ItemText = data.Text, ToolTip = data.ToolTip, LongDescription = data.LongDescription,
            AssemblyName = data.AssemblyName, ClassName = data.ClassName,
            Control = new AW.RibbonButton { Id = prefix + "%" + data.Name, Name = data.Name, Text = data.Text }
        };
        if (data.Help is not null) button.SetContextualHelp(data.Help);
        if (data.HasImages) CopyImages(button, data);
        return button;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void CopyImages(PushButton button, ButtonData data)
    {
        button.LargeImage = data.LargeImage;
        button.Image = data.Image;
    }

    public RibbonItem AddItem(RibbonItemData itemData)
    {
        // Item data other than push, pulldown and split buttons throws here, though Revit also
        // accepts combo boxes, text boxes and radio button groups.
        RibbonItem item = itemData switch
        {
            PushButtonData push => CreateButton(push, Prefix),
            SplitButtonData split => new SplitButton { Name = split.Name, ItemText = split.Text, Prefix = Prefix },
            PulldownButtonData pulldown => new PulldownButton { Name = pulldown.Name, ItemText = pulldown.Text, Prefix = Prefix },
            _ => throw new Autodesk.Revit.Exceptions.ArgumentException("Unsupported item data.")
        };
        item.Control ??= new AW.RibbonButton { Id = Prefix + "%" + itemData.Name, Name = itemData.Name };
        // No duplicate-name check here; Revit throws ArgumentException when the panel already has
        // an item of that name.
        items.Add(item);
        Control.Source.Items.Add(item.Control);
        return item;
    }

    /// <summary>The items stand in one row of the panel.</summary>
    public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2)
    {
        var row = new AW.RibbonRowPanel();
        var stacked = new List<RibbonItem>();
        foreach (var data in new[] { item1, item2 })
        {
            // Only push button data is handled: any other item data fails this cast, while Revit
            // also stacks pulldown and split buttons.
            var item = CreateButton((PushButtonData)data, Prefix);
            row.Items.Add(item.Control);
            stacked.Add(item);
        }
        items.AddRange(stacked);
        Control.Source.Items.Add(row);
        return stacked;
    }

    public IList<RibbonItem> GetItems() => items.ToList();
}

public class UIControlledApplication
{
    internal static readonly Dictionary<string, List<RibbonPanel>> panels = new();

    public Autodesk.Revit.ApplicationServices.Application ControlledApplication { get; } = new();

    public void CreateRibbonTab(string tabName)
    {
        if (AW.ComponentManager.Ribbon.Tabs.Any(t => t.Id == tabName))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A tab with the name already exists.");
        panels[tabName] = [];
        AW.ComponentManager.Ribbon.Tabs.Add(new AW.RibbonTab { Id = tabName, Title = tabName });
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        // Unlike Revit, a second panel with the same name in a tab is not refused.
        if (!panels.TryGetValue(tabName, out var list))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The tab does not exist.");
        var tab = AW.ComponentManager.Ribbon.Tabs.First(t => t.Id == tabName);
        var control = new AW.RibbonPanel { Tab = tab, Source = new AW.RibbonPanelSource { Id = $"CustomCtrl_%{tabName}%{panelName}", Name = panelName } };
        tab.Panels.Add(control);
        var panel = new RibbonPanel(control, panelName);
        list.Add(panel);
        return panel;
    }

    public List<RibbonPanel> GetRibbonPanels(string tabName) => panels.TryGetValue(tabName, out var list) ? list.ToList() : [];
}
