/*
 * Fills the annotate dialog's view model from a Revit document. It collects the multi-reference
 * annotation types by name, then preselects a type and a bar presentation mode from the previous
 * run's parameters, or falls back to defaults.
 */
using Autodesk.Revit.DB;
using DalriVio.Commands;
using System.Linq;

namespace DalriVio.ViewModels.Annotate
{
    internal class RevitViewModel : MainViewModel
    {
        public RevitViewModel()
        {
        }

        public void Init(Document doc)
        {
            // ToDictionary throws if two annotation types share a name.
            MRATypes = new FilteredElementCollector(doc)
                .OfClass(typeof(MultiReferenceAnnotationType))
                .ToDictionary(x => x.Name, x => (object)x);

            var prevParams = Commands.Annotate.PrevParameters;
            if (prevParams != null)
            {
                // The previous type is kept only if its name still exists in this document.
                // Otherwise the first key is used, which is null when the document has no types.
                MRAType = prevParams.MRAType != null &&
                    MRATypes.ContainsKey(Commands.Annotate.PrevParameters.MRAType.Name) ? Commands.Annotate.PrevParameters.MRAType.Name :
                    MRATypes.Keys.FirstOrDefault();
                BarPresMode = prevParams.BarPresMode;
            }
            else
            {
                MRAType = MRATypes.Keys.FirstOrDefault();
                BarPresMode = BarPresMode.All;
            }
        }
    }
}
