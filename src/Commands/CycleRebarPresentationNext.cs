/*
 * Steps the rebar set presentation forward by passing true to the shared base command.
 */
using Autodesk.Revit.Attributes;

namespace DalriVio.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CycleRebarPresentationNext : CycleRebarPresentation
    {
        public override string Label => "Show Next Rebar in Rebar Set";

        public override void Command() => Command(true);
    }
}
