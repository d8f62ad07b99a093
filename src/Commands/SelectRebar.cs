/*
 * Makes the rebar found by ElementFilterUtils the new selection and records their count for
 * analytics. When none is found, the command ends as Cancelled and the selection stays as it was.
 */
using DalriVio.Core;

namespace DalriVio.Commands;

[Transaction(TransactionMode.ReadOnly)]
public class SelectRebar : RvtCommandBase
{
    public override string Label => "Rebar";

    public override string ToolTip => "Selects the rebar among the selected elements, or all rebar in the active view.";

    public override string LongDescription => ElementFilterUtils.GetDescriptionForSelectElements(false, true);

    public override string ContextualHelpUrl => "https://rebar-tools.example/features/select-rebar/";

    public override void Command()
    {
        var collector = ElementFilterUtils.SelectElements(UiDocument, BuiltInCategory.OST_Rebar, false, true);
        if (collector.GetElementCount() == 0)
        {
            Result = Result.Cancelled;
            return;
        }

        SelectAndSaveCountForAnalytics(collector.ToElementIds());
    }
}
