using System;
using System.Linq;
using System.Threading.Tasks;
using DalriVio.Commands;
using DalriVio.RevitUI;
using DalriVio.Services;
using Nice3point.Revit.Toolkit.External;
using Autodesk.Revit.UI;

namespace DalriVio;

/// <summary>
///     Application entry point
/// </summary>
// ReSharper disable once UnusedMember.Global
public class App : ExternalApplication
{
    /// <summary>
    /// Kept in a field so the agent is still referenced after OnStartup returns.
    /// </summary>
    private ContextPanelAgent contextPanelAgent;

    /// <summary>
    /// Used both as the tab name and for the duplicate-tab check in OnStartup. Changing it changes both.
    /// </summary>
    internal static string AppShortName => "GP Rebar";

    internal static string Version => " 2.2.0 ";

    internal static string Build => " 2025-04-30T11:55:30Z ";

    /// <summary>
    /// Configures the application on startup, setting up the ribbon tab, panels, buttons, and 
    /// initiating background tasks.
    /// </summary>
    public override void OnStartup()
    {
        //  Check whether a tab with the same name already exists.
        if (AdWinUtils.GetTab(AppShortName) != null)
        {
            //  Create a task dialog to inform the user that the ribbon tab already exists
            TaskDialog.Show("Ribbon tab already exists",
                "A ribbon tab already exits by the name GP Rebar. Please try to remove any previous installments of DormeNix Point Rebar Tools");
            Result = Result.Failed;
            return;
        }

        //  Create GP-Rebar tab.
        Application.CreateRibbonTab(AppShortName);

        //--------- Panel: Create
        var createPanel = Application.CreateRibbonPanel(AppShortName, "Create");
        createPanel.AddPushButton<CreateByConstraints>();

        //--------- Panel: View
        var viewPanel = Application.CreateRibbonPanel(AppShortName, "View");

        //  Create Split button for Obscurity commands
        var obscuritySplitBtn = viewPanel.AddSplitButton("Obscurity", "Obscurity");
        // With this false, the split button keeps showing its first item, Unobscured, instead of
        // switching to the last one used. The contextual help copied from the first child below
        // stays in line with that.
        obscuritySplitBtn.IsSynchronizedWithCurrentItem = false;

        //  Add Rebar Obscured and Unobscured Override Buttons into Set Obscurity split button in View tab.
        obscuritySplitBtn.AddPushButton<SetRebarUnobscuredSolid>();
        obscuritySplitBtn.AddPushButton<SetRebarObscuredSolid>();

        //  Set context sensitive help on the Split button (first child).
        obscuritySplitBtn.SetContextualHelp(obscuritySplitBtn.GetItems().First().GetContextualHelp());

        //  Add Reveal/Obscure Reinf button into View tab.
        viewPanel.AddPushButton<ReinfCategoriesVisibility>();

        //--------- Panel: Select
        var selectPanel = Application.CreateRibbonPanel(AppShortName, "Select");
        selectPanel.AddPushButton<SelectRebar>();
        selectPanel.AddPushButton<SelectRebarWithSinglePerpendicularLineVisible>();
        selectPanel.AddPushButton<SelectRebarWithoutAnnotation>();
        selectPanel.AddPushButton<SelectRebarWithoutBendingDetail>();


        //--------- Panel: Annotate
        var annotatePanel = Application.CreateRibbonPanel(AppShortName, "Annotate");
        annotatePanel.AddPushButton<Annotate>();
        // Previous comes first, so it sits at the top of the stack.
        annotatePanel.Add2Stack<CycleRebarPresentationPrev, CycleRebarPresentationNext>();


        //--------- Panel: Modify
        var modifyPanel = Application.CreateRibbonPanel(AppShortName, "Modify");
        // Starts hidden. It holds the same two cycle buttons as the Annotate panel.
        modifyPanel.Visible = false;
        modifyPanel.Add2Stack<CycleRebarPresentationPrev, CycleRebarPresentationNext>();


        //----------- Contextual display changes.
        //--------- Other ribbon item isEnable criteria
        contextPanelAgent = new ContextPanelAgent(
        [
            "Dialog_Rebar_RebarPresentationDialogBar"
        ]);


        contextPanelAgent.Subscribe();
        //----------- Contextual display changes.


        //--------- Settings
        //  Add License push button at right of Settings panel.  Set properties.
        var licenseBtn = Application.CreateRibbonPanel(AppShortName, "Settings")
            .AddPushButton<LicenseDetailsCommand>("License");
        licenseBtn.SetLargeImage("/DalriVio;component/Resources/Icons/Lock (Yellow)-32x32-Light.png");
        licenseBtn.ToolTip = "Displays license information and settings.";
        licenseBtn.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url,
            "https://rebar-tools.example/help"));


        // Not awaited, so startup does not wait for the licence check. Any exception it throws is
        // left on the discarded task.
        _ = Task.Run(() =>
        {
            Licensing.Check(false);
        });
    }
}
