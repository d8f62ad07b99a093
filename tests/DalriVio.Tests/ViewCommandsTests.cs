/*
 * Runs the view commands on the plan through Model.Run. The tests check unobscured display for the
 * chosen bars only, a toggle of the four reinforcement categories, and stepping through the bars
 * of a set with wraparound at both ends.
 */
using DalriVio.Commands;

namespace DalriVio.Tests;

public class ViewCommandsTests
{
    private readonly Model model = new();

    [Fact]
    public void UnobscuredAndObscuredSetTheChosenRebarInTheActiveView()
    {
        var chosen = model.AddRebar();
        var other = model.AddRebar(y: 2);
        // Only this bar is selected, so the other bar must stay unchanged.
        model.Select(chosen);

        model.Run<SetRebarUnobscuredSolid>();
        Assert.True(chosen.IsUnobscuredInView(model.Plan));
        Assert.False(other.IsUnobscuredInView(model.Plan));

        model.Run<SetRebarObscuredSolid>();
        Assert.False(chosen.IsUnobscuredInView(model.Plan));
    }

    [Fact]
    public void ReinfCategoriesVisibilityHidesThenShowsTheReinforcement()
    {
        var categories = new[] { BuiltInCategory.OST_Rebar, BuiltInCategory.OST_AreaRein, BuiltInCategory.OST_PathRein, BuiltInCategory.OST_FabricReinforcement }
            .Select(x => new ElementId(x)).ToList();

        // The same command hides all four categories, and a second run shows them again.
        model.Run<ReinfCategoriesVisibility>();
        Assert.All(categories, x => Assert.True(model.Plan.GetCategoryHidden(x)));

        model.Run<ReinfCategoriesVisibility>();
        Assert.All(categories, x => Assert.False(model.Plan.GetCategoryHidden(x)));
    }

    /// <summary>
    /// Gives the index of the one visible bar; it fails if none or several bars are shown.
    /// </summary>
    private static int Shown(Rebar rebar, View view) =>
        Assert.Single(Enumerable.Range(0, rebar.NumberOfBarPositions), i => !rebar.IsBarHidden(view, i));

    [Fact]
    public void CycleStepsThroughTheBarsOfASet()
    {
        var set = model.AddRebar(positions: 4);
        model.Select(set);

        // The first Next switches the set to Select mode and shows bar 0.
        model.Run<CycleRebarPresentationNext>();
        Assert.Equal(RebarPresentationMode.Select, set.GetPresentationMode(model.Plan));
        Assert.Equal(0, Shown(set, model.Plan));
        model.Run<CycleRebarPresentationNext>();
        Assert.Equal(1, Shown(set, model.Plan));

        model.Run<CycleRebarPresentationPrev>();
        Assert.Equal(0, Shown(set, model.Plan));
        // Prev from bar 0 wraps to bar 3, the last of 4.
        model.Run<CycleRebarPresentationPrev>();
        Assert.Equal(3, Shown(set, model.Plan));
        // Next from the last bar wraps back to bar 0.
        model.Run<CycleRebarPresentationNext>();
        Assert.Equal(0, Shown(set, model.Plan));
    }
}
