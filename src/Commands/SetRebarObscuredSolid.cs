/*
 * Runs the unobscured command with Unobscured false, so the chosen rebar is set obscured instead.
 */
namespace DalriVio.Commands;

[Transaction(TransactionMode.Manual)]
public class SetRebarObscuredSolid : SetRebarUnobscuredSolid
{
    protected override bool Unobscured => false;

    public override string Label => "Obscured";

    public override string ToolTip => "Shows the rebar obscured in the active view.";
}
