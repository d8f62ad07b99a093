/*
 * Checks the add-in's startup refusal when its ribbon tab already exists, and the
 * ContextPanelAgent, which moves the cycle buttons into a contextual panel and keeps their command
 * handlers. It also checks that the licence gate stops a command from running. The ribbon is
 * static and TaskDialog.Shown is shared, so each test resets what it reads first.
 */
using DalriVio.Commands;
using DalriVio.RevitUI;
using DalriVio.Services;
using AW = Autodesk.Windows;

namespace DalriVio.Tests;

public class StartupTests
{
    /// <summary>
    /// xUnit builds the class anew for each test, so each test starts with a new ribbon.
    /// </summary>
    public StartupTests() => AW.ComponentManager.Ribbon = AW.ComponentManager.NewRibbon();

    [Fact]
    public void StartupWarnsAndStopsWhenTheTabAlreadyExists()
    {
        AW.ComponentManager.Ribbon.Tabs.Add(new AW.RibbonTab { Id = App.AppShortName });
        // Clearing Shown lets Assert.Single count only this startup's dialog.
        TaskDialog.Shown.Clear();

        var result = ((IExternalApplication)new App()).OnStartup(new UIControlledApplication());

        Assert.Equal(Result.Failed, result);
        Assert.Contains("Ribbon tab already exists", Assert.Single(TaskDialog.Shown));
        // The existing tab is still the only one with this id, so startup added no second tab.
        Assert.Single(AW.ComponentManager.Ribbon.Tabs, t => t.Id == App.AppShortName);
    }

    /// <summary>
    /// Does nothing; it serves only as a recognisable object for Assert.Same.
    /// </summary>
    private class Handler : System.Windows.Input.ICommand
    {
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) { }
    }

    [Fact]
    public void ContextPanelAgentMovesTheCycleButtonsIntoTheContextualPanelAndRestoresTheirHandlers()
    {
        var application = new UIControlledApplication();
        application.CreateRibbonTab(App.AppShortName);
        var modifyPanel = application.CreateRibbonPanel(App.AppShortName, "Modify");
        var stacked = modifyPanel.AddStackedItems(
            new PushButtonData(typeof(CycleRebarPresentationPrev).FullName, "Previous", "DalriVio.dll", typeof(CycleRebarPresentationPrev).FullName),
            new PushButtonData(typeof(CycleRebarPresentationNext).FullName, "Next", "DalriVio.dll", typeof(CycleRebarPresentationNext).FullName));
        var modifyTab = AdWinUtils.GetTab("Modify");
        var addInPanel = AdWinUtils.GetCustomPanel(AdWinUtils.GetTab(App.AppShortName), "Modify");
        // Finds the Previous button in the add-in's own Modify panel through the ribbon item id
        // built from tab, panel and button name.
        var prev = (AW.RibbonButton)addInPanel.FindItem(AdWinUtils.GetRibbonItemId(App.AppShortName, "Modify", stacked[0].Name), true);
        var handler = new Handler();
        prev.CommandHandler = handler;
        // The agent is subscribed before the contextual panel with the listed id is added to the
        // Modify tab. The move is already seen right after that add.
        new ContextPanelAgent(["Dialog_Rebar_RebarPresentationDialogBar"]).Subscribe();

        var contextual = new AW.RibbonPanel { Source = new AW.RibbonPanelSource { Id = "Dialog_Rebar_RebarPresentationDialogBar" } };
        modifyTab.Panels.Add(contextual);

        // The buttons arrive wrapped in one row panel, and the add-in panel is left empty.
        var row = Assert.IsType<AW.RibbonRowPanel>(Assert.Single(contextual.Source.Items));
        Assert.Contains(prev, row.Items);
        Assert.Empty(addInPanel.Source.Items);

        // Setting the handler to null brings back the handler saved earlier instead of clearing
        // it.
        prev.CommandHandler = null;
        Assert.Same(handler, prev.CommandHandler);
    }

    /// <summary>
    /// Counts calls to Command, so a blocked run leaves Runs at 0.
    /// </summary>
    private class Counting : RvtCommandBase
    {
        internal int Runs;
        public override string Label => "Counting";
        public override void Command() => Runs++;
    }

    [Fact]
    public void WithoutALicenceTheCheckFailsAndNoCommandRuns()
    {
        // No licence is present, so the check throws.
        Assert.Throws<LicenseSpring.LicenseNotFoundException>(() => Licensing.Check());

        var command = new Counting();
        var message = string.Empty;
        // The licence dialog's view model is WPF, which does not run here.
        Assert.ThrowsAny<Exception>(() =>
            ((IExternalCommand)command).Execute(new ExternalCommandData { Application = new Model().UiApplication }, ref message, new ElementSet()));

        Assert.Equal(0, command.Runs);
    }
}
