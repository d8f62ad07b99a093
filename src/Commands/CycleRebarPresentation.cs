using DalriVio.Core;

namespace DalriVio.Commands;

/// <summary>
/// Shows one bar of each chosen rebar set at a time and steps to the next or previous bar.
/// </summary>
public abstract class CycleRebarPresentation : RvtCommandBase
{
    public override string ToolTip => "Shows only one bar of each selected rebar set and steps through the bars.";

    public override string LongDescription => ElementFilterUtils.GetDescriptionForSelectElements(true, true);

    public override string ContextualHelpUrl => "https://rebar-tools.example/features/cycle-rebar-presentation/";

    protected void Command(bool next)
    {
        var collector = ElementFilterUtils.SelectElements(UiDocument, BuiltInCategory.OST_Rebar, true, true);

        using var transaction = new Transaction(Document, Label);
        transaction.Start();
        foreach (var element in collector)
        {
            var rebar = element.ExtractRebarInterface();
            if (rebar is null || !rebar.CanApplyPresentationMode(ActiveView) || rebar.NumberOfBarPositions < 2)
                continue;

            var count = rebar.NumberOfBarPositions;
            int shown;
            if (rebar.GetPresentationMode(ActiveView) == RebarPresentationMode.Select)
            {
                shown = Enumerable.Range(0, count).FirstOrDefault(i => !rebar.IsBarHidden(ActiveView, i));
                shown = (shown + (next ? 1 : -1) + count) % count;
            }
            else
            {
                // Stepping into a set that shows all its bars starts at its first or last bar.
                shown = next ? 0 : count - 1;
            }

            for (var i = 0; i < count; i++)
                rebar.SetBarHiddenStatus(ActiveView, i, i != shown);
        }

        transaction.Commit();
        SelectAndSaveCountForAnalytics(collector.ToElementIds());
    }
}
