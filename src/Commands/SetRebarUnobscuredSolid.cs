/*
 * Sets whether each rebar found by ElementFilterUtils shows unobscured in the active view, taking
 * the value from Unobscured, which the obscured subclass overrides to false. All changes go into
 * one transaction named by the label. Afterwards the found elements become the selection and their
 * count goes to analytics.
 */
using DalriVio.Core;

namespace DalriVio.Commands;

[Transaction(TransactionMode.Manual)]
public class SetRebarUnobscuredSolid : RvtCommandBase
{
    protected virtual bool Unobscured => true;

    public override string Label => "Unobscured";

    public override string ToolTip => "Shows the rebar unobscured in the active view.";

    public override string LongDescription => ElementFilterUtils.GetDescriptionForSelectElements(true, true);

    public override string ContextualHelpUrl => "https://rebar-tools.example/features/obscurity/";

    public override void Command()
    {
        var collector = ElementFilterUtils.SelectElements(UiDocument, BuiltInCategory.OST_Rebar, true, true);
        if (collector.GetElementCount() == 0)
        {
            Result = Result.Cancelled;
            return;
        }

        using var transaction = new Transaction(Document, Label);
        transaction.Start();
        foreach (var element in collector)
            element.ExtractRebarInterface()?.SetUnobscuredInView(ActiveView, Unobscured);
        transaction.Commit();

        SelectAndSaveCountForAnalytics(collector.ToElementIds());
    }
}
