/*
 * Steps the rebar set presentation backward by passing false to the shared base command.
 */
using Autodesk.Revit.Attributes;

namespace DalriVio.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CycleRebarPresentationPrev : CycleRebarPresentation
    {
        public override string Label => "Show Previous Rebar in Rebar Set";

        public override void Command() => Command(false);
    }
}
