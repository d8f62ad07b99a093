/*
 * Toggles four reinforcement categories in the active view as one group. It decides from their
 * current hidden state and writes all four in one transaction named by the label.
 */
namespace DalriVio.Commands;

[Transaction(TransactionMode.Manual)]
public class ReinfCategoriesVisibility : RvtCommandBase
{
    private static readonly BuiltInCategory[] categories =
    [
        BuiltInCategory.OST_Rebar, BuiltInCategory.OST_AreaRein, BuiltInCategory.OST_PathRein,
        BuiltInCategory.OST_FabricReinforcement
    ];

    public override string Label => "Reveal/Obscure" + Environment.NewLine + "Reinforcement";

    public override string ToolTip => "Hides the reinforcement categories in the active view, or reveals them when any is hidden.";

    public override string ContextualHelpUrl => "https://rebar-tools.example/features/reinforcement-visibility/";

    public override void Command()
    {
        // For example, with only area reinforcement hidden, hide is false and all four are shown;
        // a second run finds none hidden and hides all four.
        var ids = categories.Select(x => new ElementId(x)).ToList();
        // Any hidden category means the reinforcement is revealed; otherwise all of it is hidden.
        var hide = !ids.Any(ActiveView.GetCategoryHidden);

        using var transaction = new Transaction(Document, Label);
        transaction.Start();
        foreach (var id in ids)
            ActiveView.SetCategoryHidden(id, hide);
        transaction.Commit();
    }
}
