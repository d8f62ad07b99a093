using DalriVio.Services;
using Nice3point.Revit.Toolkit.External;

namespace DalriVio.Commands;

/// <summary>
/// Base of every ribbon command: the licence gate before the command, the ribbon texts and images,
/// and the usage analytics after it.
/// </summary>
public abstract class RvtCommandBase : ExternalCommand
{
    private int selectionCount;

    public abstract string Label { get; }

    public virtual string ToolTip => Label;

    public virtual string LongDescription => string.Empty;

    public virtual string ContextualHelpUrl => "https://rebar-tools.example/help";

    public string ImagePath => $"/DalriVio;component/Resources/Icons/{GetType().Name}-32x32-Light.png";

    public string ToolTipImagePath => ImagePath;

    public string ExperimentalFeatureDescription => "This feature is experimental.";

    public abstract void Command();

    public override void Execute()
    {
        try
        {
            Licensing.Check();
        }
        catch (LicenseSpringException ex)
        {
            // The command never runs without a licence, whatever the dialog's outcome.
            Licensing.RvtCommandLicenseExceptionHandler(ex);
            Result = Result.Cancelled;
            return;
        }

        Command();

        // Not awaited, so the command does not wait for the analytics.
        _ = Task.Run(() => Analytics.Client.SendAsync(Analytics.GetCommandMessages(GetType().Name, Result.ToString(),
            selectionCount.ToString(), ErrorMessage, UiApplication.Application.VersionNumber, new Dictionary<string, string>())));
    }

    protected void SelectAndSaveCountForAnalytics(ICollection<ElementId> ids)
    {
        UiDocument.Selection.SetElementIds(ids);
        selectionCount = ids.Count;
    }
}
