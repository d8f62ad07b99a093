/*
 * Supplies sample data for the create-by-constraints dialog without a document. The base
 * constructor builds Choices and Options, and Options already holds a "No hook" entry in each hook
 * list. This constructor then appends four standard and four stirrup hooks, sets three sample bar
 * types and initializes Choices without a document.
 */
using Autodesk.Revit.DB;
using DalriVio.RevitUI;
using DalriVio.ViewModels.Objects;

namespace DalriVio.ViewModels.CreateByConstraints
{
    public class DesignViewModel : MainViewModel
    {
        public DesignViewModel()
        {
            // Angles are in radians; for example, Math.PI / 4 is 45° and Math.PI is 180°.
            Options.RebarStandardHookTypes.Add(new RebarHookViewModel
            {
                Name = "Standard 45°, 10ϕ",
                Angle = Math.PI / 4
            });

            Options.RebarStandardHookTypes.Add(new RebarHookViewModel
            {
                Name = "Standard 90°, 10ϕ",
                Angle = Math.PI / 2
            });

            Options.RebarStandardHookTypes.Add(new RebarHookViewModel
            {
                Name = "Standard 135°, 5ϕ",
                Angle = 3 * Math.PI / 4
            });

            Options.RebarStandardHookTypes.Add(new RebarHookViewModel
            {
                Name = "Standard 180°, 5ϕ",
                Angle = Math.PI
            });

            Options.RebarStirrupHookTypes.Add(new RebarHookViewModel
            {
                Name = "Stirrup 45°, 10ϕ",
                Angle = Math.PI / 4
            });

            Options.RebarStirrupHookTypes.Add(new RebarHookViewModel
            {
                Name = "Stirrup 90°, 10ϕ",
                Angle = Math.PI / 2
            });

            Options.RebarStirrupHookTypes.Add(new RebarHookViewModel
            {
                Name = "Stirrup 135°, 5ϕ",
                Angle = 3 * Math.PI / 4
            });

            Options.RebarStirrupHookTypes.Add(new RebarHookViewModel
            {
                Name = "Stirrup 180°, 5ϕ",
                Angle = Math.PI
            });

            // RebarBarTypes is an array, so it is replaced outright rather than appended to.
            Options.RebarBarTypes = new[]
            {
                new RebarBarTypeViewModel{Name="Ø8"},
                new RebarBarTypeViewModel{Name="Ø10"},
                new RebarBarTypeViewModel{Name="Ø12"},
            };

            // Init receives null here because no Revit document exists in this context.
            Choices.Init(null);
        }
    }
}
