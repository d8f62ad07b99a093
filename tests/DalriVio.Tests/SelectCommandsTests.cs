/*
 * Runs the selection commands through Model.Run, which calls Command directly instead of the
 * licensed Execute path. Each test then reads the resulting UI selection or the command's Result.
 * The tests cover keeping rebar from a preselection or taking all visible rebar, dropping tagged
 * or annotated bars, and dropping bars whose partition and number already have a bending detail.
 * They also cover choosing sets seen end-on as dots in section and plan views.
 */
using DalriVio.Commands;

namespace DalriVio.Tests;

public class SelectCommandsTests
{
    private readonly Model model = new();

    [Fact]
    public void SelectRebarKeepsOnlyThePreselectedRebar()
    {
        var first = model.AddRebar();
        var second = model.AddRebar(y: 2);
        model.AddRebar(y: 4);
        // The unselected third bar at y = 4 must not appear, so the preselection alone bounds the
        // result; the beam is filtered out.
        model.Select(model.AddBeam(), first, second);

        model.Run<SelectRebar>();

        Assert.Equal([first.Id, second.Id], model.Selected);
    }

    [Fact]
    public void SelectRebarWithNothingSelectedTakesEveryRebarInTheView()
    {
        var shown = model.AddRebar();
        var hidden = model.AddRebar(y: 2);
        // The bar hidden in the plan and the beam are both left out of the fallback.
        model.Plan.HiddenElementIds.Add(hidden.Id);
        model.AddBeam();

        var command = model.Run<SelectRebar>();

        Assert.Equal(Result.Succeeded, command.Result);
        Assert.Equal([shown.Id], model.Selected);
    }

    [Fact]
    public void SelectRebarWithNoRebarInTheViewIsCancelled()
    {
        model.AddBeam();

        // Having no rebar to select ends as Cancelled, not Succeeded.
        Assert.Equal(Result.Cancelled, model.Run<SelectRebar>().Result);
    }

    [Fact]
    public void SelectRebarWithoutAnnotationLeavesOnlyTheBarWithNoTagOrAnnotation()
    {
        var tagged = model.AddRebar();
        var annotated = model.AddRebar(y: 2);
        var free = model.AddRebar(y: 4);
        // The tag is owned by the plan, so it counts in this view.
        var tag = new IndependentTag { OwnerViewId = model.Plan.Id };
        tag.TaggedIds.Add(tagged.Id);
        model.Document.Add(tag);
        var options = new MultiReferenceAnnotationOptions(model.Document.Add(new MultiReferenceAnnotationType()));
        options.SetElementsToDimension([annotated.Id]);
        // The annotation is made through its options, so the second bar is annotated through a
        // dimension's references.
        MultiReferenceAnnotation.Create(model.Document, model.Plan.Id, options);

        model.Run<SelectRebarWithoutAnnotation>();

        Assert.Equal([free.Id], model.Selected);
    }

    [Fact]
    public void SelectRebarWithoutBendingDetailDropsTheDetailedNumberOfThatPartitionOnly()
    {
        // Gives each bar a partition and a rebar number, the two values a bending detail is
        // matched on.
        Rebar Bar(string partition, string number)
        {
            var bar = model.AddRebar();
            bar.SetParameter(BuiltInParameter.NUMBER_PARTITION_PARAM, partition);
            bar.SetParameter(BuiltInParameter.REBAR_NUMBER, number);
            return bar;
        }

        var detailed = Bar("P1", "1");
        // This bar shares P1 and 1 with the detailed bar, so it is dropped without having a detail
        // of its own.
        Bar("P1", "1");
        var otherNumber = Bar("P1", "2");
        var otherPartition = Bar("P2", "1");
        // Only one bar hosts the detail, yet every bar with the same partition and number goes.
        model.Document.Add(new RebarBendingDetail { OwnerViewId = model.Plan.Id, HostId = detailed.Id });

        model.Run<SelectRebarWithoutBendingDetail>();

        Assert.Equal([otherNumber.Id, otherPartition.Id], model.Selected);

        // The same number detailed in a second partition is dropped there too.
        model.Document.Add(new RebarBendingDetail { OwnerViewId = model.Plan.Id, HostId = otherPartition.Id });
        model.Run<SelectRebarWithoutBendingDetail>();

        Assert.Equal([otherNumber.Id], model.Selected);
    }

    /// <summary>A section at y = -1 looking along +Y, so bars along Y show as dots.</summary>
    private ViewSection Section()
    {
        // Also makes the section the active view, so the command runs in it.
        var section = model.Document.Add(new ViewSection { Origin = new XYZ(0, -1, 0), ViewDirection = -XYZ.BasisY, UpDirection = XYZ.BasisZ });
        model.UiDocument.ActiveView = section;
        return section;
    }

    [Fact]
    public void PerpendicularInASectionSelectsOnlyTheSetsShownAsSingleDots()
    {
        Section();
        var dots = model.AddRebar(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 10, 0)));
        // Three positions along the view direction still count as a single dot.
        dots.NumberOfBarPositions = 3;
        // This bar runs along X, parallel to the section plane, so it shows as a line and is left
        // out.
        model.AddRebar(Line.CreateBound(new XYZ(0, 0, 1), new XYZ(5, 0, 1)));
        // The bend lies in front of the section plane, so both legs show as dots.
        model.AddRebar(Line.CreateBound(new XYZ(2, 10, 2), new XYZ(2, -5, 2)), Line.CreateBound(new XYZ(2, -5, 2), new XYZ(4, -5, 2)),
            Line.CreateBound(new XYZ(4, -5, 2), new XYZ(4, 10, 2)));

        model.Run<SelectRebarWithSinglePerpendicularLineVisible>();

        Assert.Equal([dots.Id], model.Selected);
    }

    [Fact]
    public void PerpendicularInAPlanTakesTheDepthFromTheViewRange()
    {
        // The top level sits at elevation 10, so the offsets below set the clip at 10 + 4 = 14 and
        // the depth at 10 - 1 = 9.
        var top = model.Document.Add(new Level { Elevation = 10 });
        var range = model.Plan.GetViewRange();
        range.SetLevelId(PlanViewPlane.TopClipPlane, top.Id);
        range.SetOffset(PlanViewPlane.TopClipPlane, 4);
        range.SetLevelId(PlanViewPlane.ViewDepthPlane, top.Id);
        range.SetOffset(PlanViewPlane.ViewDepthPlane, -1);
        model.Plan.SetParameter(BuiltInParameter.VIEW_BACK_CLIPPING, 1);
        // The range runs from 14 down to 9.
        var inRange = model.AddRebar(Line.CreateBound(new XYZ(0, 0, 5), new XYZ(0, 0, 20)));
        // This bar is vertical too, but it spans 0 to 8, below the depth at 9.
        model.AddRebar(Line.CreateBound(new XYZ(3, 3, 0), new XYZ(3, 3, 8)));

        model.Run<SelectRebarWithSinglePerpendicularLineVisible>();

        Assert.Equal([inRange.Id], model.Selected);
    }

    [Fact]
    public void PerpendicularInAPlanWithAnUnlimitedTopStartsAtTheTopOfTheRebar()
    {
        // No level at the top clip plane nor at the view depth: the range runs over all the rebar.
        var dots = model.AddRebar(Line.CreateBound(new XYZ(0, 0, 5), new XYZ(0, 0, 20)));
        // This bar is horizontal, so it is not seen end-on in a plan, whatever the range.
        model.AddRebar(Line.CreateBound(new XYZ(3, 3, 8), new XYZ(6, 3, 8)));

        model.Run<SelectRebarWithSinglePerpendicularLineVisible>();

        Assert.Equal([dots.Id], model.Selected);
    }

    [Fact]
    public void PerpendicularFailsInA3DView()
    {
        model.AddRebar();
        // A 3D view is neither a plan nor a section.
        model.UiDocument.ActiveView = model.Document.Add(new View3D());

        var command = model.Run<SelectRebarWithSinglePerpendicularLineVisible>();

        // The command fails with a message rather than cancelling.
        Assert.Equal(Result.Failed, command.Result);
        Assert.Equal("The active view is not a plan or section view.", command.ErrorMessage);
    }
}
