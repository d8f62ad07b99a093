/*
 * Drives the constrained-rebar workflow against one concrete box beam built in the constructor.
 * The view model's defaults feed a ConstrainedRebarModel, and faces picked through the target
 * selection filter become shape targets in the composer. The distributor then runs, and Create and
 * Constrain make a bar whose handles are tied to those faces. The other tests cover reading an
 * existing bar back, the filter, the target comparer, bar type sorting, linked ends, style changes
 * and UsePrevious.
 */
using Autodesk.Revit.UI.Selection;
using DalriVio.Core;
using DalriVio.Core.ConstrainedRebar;
using DalriVio.ViewModels;
using ConstraintTarget = DalriVio.Core.ConstrainedRebar.ConstraintTarget;

namespace DalriVio.Tests;

public class CreateByConstraintsTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own model, beam and bar
    /// type.
    /// </summary>
    private readonly Model model = new();
    private readonly FamilyInstance beam;
    private readonly Solid box;

    /// <summary>A concrete beam from x 0 to 10, y 0 to 1 and z 0 to 2, with a bar type to build with.</summary>
    public CreateByConstraintsTests()
    {
        var profile = new CurveLoop();
        // The profile is a 1 by 2 rectangle in the plane x = 0; extruding it 10 along x gives the
        // box.
        XYZ[] corners = [new(0, 0, 0), new(0, 1, 0), new(0, 1, 2), new(0, 0, 2)];
        for (var i = 0; i < 4; i++) profile.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        box = GeometryCreationUtilities.CreateExtrusionGeometry([profile], XYZ.BasisX, 10);
        beam = model.AddBeam();
        beam.StructuralMaterialType = StructuralMaterialType.Concrete;
        beam.Geometry.Add(box);
        // At first this is the document's only bar type, which later tests find with Single.
        model.Document.Add(new RebarBarType { Name = "12" });
    }

    /// <summary>
    /// Makes a surface reference to the box face with exactly this normal, picked at the given
    /// point; Single throws unless exactly one face matches.
    /// </summary>
    private Reference Face(XYZ normal, XYZ point) =>
        new(beam, box.Faces.OfType<PlanarFace>().Single(f => f.FaceNormal.IsAlmostEqualTo(normal)).Id, ElementReferenceType.REFERENCE_TYPE_SURFACE) { GlobalPoint = point };

    /// <summary>
    /// Reads the constraint now on the bar's single handle of that type; Single throws if there is
    /// none or more than one.
    /// </summary>
    private RebarConstraint ConstraintOn(Rebar rebar, RebarHandleType type)
    {
        var manager = rebar.GetRebarConstraintsManager();
        return manager.GetCurrentConstraintOnHandle(manager.GetAllHandles().Single(h => h.GetHandleType() == type));
    }

    [Fact]
    public void PickedFacesMakeOneBarConstrainedToThem()
    {
        // What the command does after its dialog, with the dialog's defaults.
        var viewModel = new CreateByConstraintsViewModel(model.Document);
        // The view model holds the bar type as an id number and the style and layout as plain
        // numbers, so they are turned back into the element and the enums here.
        var rebarModel = new ConstrainedRebarModel(model.Document.GetElement(viewModel.BarType.ToElementId()) as RebarBarType, (RebarStyle)viewModel.Style, null)
        {
            Layout = (RebarLayoutRule)viewModel.Layout,
            Number = viewModel.Number,
            Spacing = viewModel.Spacing
        };
        var composer = new ConstrainedShapeComposerOpen(new ConstrainedShapeTargetAttacher(), new ConstrainedShapeTargetAttacher());
        var distributor = new ConstrainedDistributor();
        var start = Face(-XYZ.BasisX, new XYZ(0, 0.5, 0.5));
        var side = Face(-XYZ.BasisZ, new XYZ(5, 0.5, 0));
        var end = Face(XYZ.BasisX, new XYZ(10, 0.5, 0.5));
        var selection = model.UiDocument.Selection;
        foreach (var face in new[] { start, side, end })
        {
            // Each pick is queued in Selection.Picks just before PickObject reads it, so the
            // start, bottom and end faces are taken in that order.
            selection.Picks.Enqueue([face]);
            var picked = selection.PickObject(ObjectType.PointOnElement,
                new ConstrainedShapeTargetSelectionFilter(model.Document, null, rebarModel, composer, distributor), "");
            // Each accepted face becomes a shape target added after the earlier ones.
            composer.AddFinish(rebarModel, ConstraintTarget.Create(model.Document, picked));
        }
        // The three picks must reach the composer's MinTargetCount and pass
        // AreAllShapeTargetsInAngle before the distributor runs.
        Assert.True(rebarModel.ShapeTargets.Count >= composer.MinTargetCount && rebarModel.AreAllShapeTargetsInAngle());
        distributor.Distribute(rebarModel);

        // Create and Constrain change the document, so they run inside a started transaction.
        using var transaction = new Transaction(model.Document, "Create Rebar");
        transaction.Start();
        var rebar = rebarModel.Create();
        rebarModel.Constrain(rebar);
        transaction.Commit();

        // There must be exactly one rebar with one straight curve, running from x 0 to x 10
        // between the start and end faces.
        var bar = Assert.IsType<Line>(Assert.Single(Assert.Single(model.Document.Elements.OfType<Rebar>()).Curves));
        Assert.Equal(0, bar.GetEndPoint(0).X, 9);
        Assert.Equal(10, bar.GetEndPoint(1).X, 9);
        // Each end handle is tied to the face picked for it, and the bar's edge to the bottom
        // face.
        Assert.True(start.EqualTo(ConstraintOn(rebar, RebarHandleType.StartOfBar).GetTargetHostFaceReference()));
        Assert.True(end.EqualTo(ConstraintOn(rebar, RebarHandleType.EndOfBar).GetTargetHostFaceReference()));
        Assert.True(side.EqualTo(ConstraintOn(rebar, RebarHandleType.Edge).GetTargetHostFaceReference()));
        // The distributor spreads the bars between the beam's two sides.
        Assert.True(Face(-XYZ.BasisY, null).EqualTo(ConstraintOn(rebar, RebarHandleType.RebarPlane).GetTargetHostFaceReference()));
        Assert.True(Face(XYZ.BasisY, null).EqualTo(ConstraintOn(rebar, RebarHandleType.OutOfPlaneExtent).GetTargetHostFaceReference()));
    }

    [Fact]
    public void ASelectedBarWithAFreeStartReadsTheFixedLengthOfItsEnd()
    {
        // An L-bar along the bottom face, its end held 1.8 above that face: a fixed length there.
        var rebar = Rebar.CreateFromCurves(model.Document, RebarStyle.Standard, model.Document.Elements.OfType<RebarBarType>().Single(),
            null, null, beam, XYZ.BasisY,
            [Line.CreateBound(new XYZ(1, 0.5, 0.1), new XYZ(9, 0.5, 0.1)), Line.CreateBound(new XYZ(9, 0.5, 0.1), new XYZ(9, 0.5, 1.9))],
            RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
        // Both the end handle and edge 0 get a fixed distance to the bottom face, while the start
        // handle is left free.
        var bottom = Face(-XYZ.BasisZ, new XYZ(5, 0.5, 0));
        var manager = rebar.GetRebarConstraintsManager();
        foreach (var handle in manager.GetAllHandles().Where(h => h.GetHandleType() == RebarHandleType.EndOfBar ||
                                                                  (h.GetHandleType() == RebarHandleType.Edge && h.GetEdgeNumber() == 0)))
            manager.SetPreferredConstraintForHandle(handle, manager.GetConstraintCandidatesForHandle(handle, bottom)
                .First(c => c.GetConstraintType() == RebarConstraintType.FixedDistanceToHostFace));
        var viewModel = new CreateByConstraintsViewModel(model.Document);

        viewModel.UseSelection(rebar);

        // The free start reads as composer 0 and the fixed-length end as composer 1, so the ends
        // count as different.
        Assert.Equal((0, 1, true), (viewModel.StartComposer, viewModel.FinishComposer, viewModel.AreEndsDifferent));
        // The 1.8 leg, measured from the bar's outer corner at the bend.
        Assert.Equal(1.826, viewModel.FinishFixedLength, 3);
    }

    /// <summary>
    /// Builds a filter over a fresh open composer and distributor for the given model, with null as
    /// the second argument.
    /// </summary>
    private ConstrainedShapeTargetSelectionFilter Filter(ConstrainedRebarModel rebarModel) =>
        new(model.Document, null, rebarModel, new ConstrainedShapeComposerOpen(new ConstrainedShapeTargetAttacher(), new ConstrainedShapeTargetAttacher()),
            new ConstrainedDistributor());

    [Fact]
    public void TheTargetFilterRefusesARepeatedOrParallelTarget()
    {
        var rebarModel = new ConstrainedRebarModel(model.Document.Elements.OfType<RebarBarType>().Single());
        var bottom = Face(-XYZ.BasisZ, new XYZ(5, 0.5, 0));
        // The bottom face is already a target before the filter is built.
        rebarModel.ShapeTargets.Add(ConstraintTarget.Create(model.Document, bottom));
        var filter = Filter(rebarModel);

        Assert.True(filter.AllowElement(beam));
        // Another point on the bottom face is the same target again, and the top face is parallel
        // to it, so both are refused; the end face, across them, is allowed.
        Assert.False(filter.AllowReference(Face(-XYZ.BasisZ, new XYZ(2, 0.5, 0)), null));
        Assert.False(filter.AllowReference(Face(XYZ.BasisZ, new XYZ(2, 0.5, 2)), null));
        Assert.True(filter.AllowReference(Face(XYZ.BasisX, new XYZ(10, 0.5, 1)), null));
        // An element with no category is refused.
        Assert.False(filter.AllowElement(model.Document.Add(new Wall { Category = null })));
    }

    [Fact]
    public void TheComparerMatchesTheSameFaceOrTheSamePartOfABar()
    {
        var comparer = new ConstraintTarget.Comparer();
        var bottom = ConstraintTarget.Create(model.Document, Face(-XYZ.BasisZ, new XYZ(5, 0.5, 0)));
        // Two points on one face compare equal, because the face counts and not where it was
        // picked.
        Assert.True(comparer.Equals(bottom, ConstraintTarget.Create(model.Document, Face(-XYZ.BasisZ, new XYZ(1, 0.5, 0)))));
        Assert.False(comparer.Equals(bottom, ConstraintTarget.Create(model.Document, Face(XYZ.BasisZ, new XYZ(1, 0.5, 2)))));

        var barType = model.Document.Elements.OfType<RebarBarType>().Single();
        var rebar = Rebar.CreateFromCurves(model.Document, RebarStyle.Standard, barType, null, null, beam, XYZ.BasisY,
            [Line.CreateBound(new XYZ(1, 0.5, 1), new XYZ(9, 0.5, 1)), Line.CreateBound(new XYZ(9, 0.5, 1), new XYZ(9, 0.5, 1.8))],
            RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
        // Bar targets match by bar and part: a start matches only a start, an edge matches only
        // the same edge number, and no part of a bar ever equals a face.
        Assert.True(comparer.Equals(new ConstraintTargetRebarStart(rebar), new ConstraintTargetRebarStart(rebar)));
        Assert.False(comparer.Equals(new ConstraintTargetRebarStart(rebar), new ConstraintTargetRebarEnd(rebar)));
        Assert.True(comparer.Equals(new ConstraintTargetRebarEdge(rebar, 1), new ConstraintTargetRebarEdge(rebar, 1)));
        Assert.False(comparer.Equals(new ConstraintTargetRebarEdge(rebar, 0), new ConstraintTargetRebarEdge(rebar, 1)));
        Assert.False(comparer.Equals(new ConstraintTargetRebarStart(rebar), bottom));
    }

    [Fact]
    public void BarTypesSortByTheValueOfTheirNumbersHoweverLong()
    {
        // The expected order puts 12 before the T names, and among those puts T9 before the two
        // fourteen-digit names; these are too big for an int and differ only in their last digit.
        model.Document.Add(new RebarBarType { Name = "T20250430115530" });
        model.Document.Add(new RebarBarType { Name = "T9" });
        model.Document.Add(new RebarBarType { Name = "T20250430115529" });

        var viewModel = new CreateByConstraintsViewModel(model.Document);

        Assert.Equal(["12", "T9", "T20250430115529", "T20250430115530"], viewModel.BarTypes.Values);
    }

    /// <summary>
    /// Adds one standard-style and one stirrup-style hook type before the view model reads the
    /// document, and hands back their id values.
    /// </summary>
    private CreateByConstraintsViewModel ViewModelWithHooks(out long standardHook, out long stirrupHook)
    {
        standardHook = model.Document.Add(new RebarHookType { Name = "90", Style = RebarStyle.Standard }).Id.Value;
        stirrupHook = model.Document.Add(new RebarHookType { Name = "135", Style = RebarStyle.StirrupTie }).Id.Value;
        return new CreateByConstraintsViewModel(model.Document);
    }

    [Fact]
    public void LinkedEndsFollowEachOtherUntilTheyDiffer()
    {
        var viewModel = ViewModelWithHooks(out var hook, out _);

        // While the ends are linked, setting a start value also sets the matching finish value.
        viewModel.StartComposer = 1;
        viewModel.StartHookType = hook;
        viewModel.StartFixedLength = 3;
        Assert.Equal((1, hook, 3.0), (viewModel.FinishComposer, viewModel.FinishHookType, viewModel.FinishFixedLength));

        viewModel.AreEndsDifferent = true;
        viewModel.FinishComposer = 0;
        viewModel.FinishFixedLength = 4;
        Assert.Equal((1, 3.0), (viewModel.StartComposer, viewModel.StartFixedLength));

        viewModel.AreEndsDifferent = false;
        // Relinking with the finish command copies the finish values onto the start, so the start
        // becomes composer 0 with length 4.
        viewModel.ToggleEndsLinkedUsingFinishCommand.Execute(null);
        Assert.Equal((0, 4.0), (viewModel.StartComposer, viewModel.StartFixedLength));

        // "By ends" links both ends; unlinking it resets both to the first composer.
        viewModel.FinishComposer = 2;
        Assert.Equal(2, viewModel.StartComposer);
        viewModel.AreEndsDifferent = true;
        viewModel.ToggleEndsLinkedUsingStartCommand.Execute(null);
        Assert.Equal((0, 0), (viewModel.StartComposer, viewModel.FinishComposer));
    }

    [Fact]
    public void AStyleChangeOffersItsOwnHooksAndClearsTheChosenOnes()
    {
        var viewModel = ViewModelWithHooks(out var standardHook, out var stirrupHook);
        viewModel.StartHookType = standardHook;

        // Under style 1 the hook list holds only -1, the no-hook entry, and the stirrup hook, and
        // the standard hook chosen on both linked ends is cleared to -1.
        viewModel.Style = 1;

        Assert.Equal([-1, stirrupHook], viewModel.HookTypes.Keys);
        Assert.Equal((-1L, -1L), (viewModel.StartHookType, viewModel.FinishHookType));
    }

    [Fact]
    public void UsePreviousKeepsOnlyTypesThisDocumentHas()
    {
        var viewModel = ViewModelWithHooks(out var standardHook, out var stirrupHook);
        // Bar type 999 is no element of this document, so UsePrevious falls back to the document's
        // own bar type, while Number is copied as it is.
        var previous = new CreateByConstraintsViewModel(model.Document) { BarType = 999, Number = 5 };
        previous.AreEndsDifferent = true;
        previous.StartHookType = standardHook;
        previous.FinishHookType = stirrupHook;

        viewModel.UsePrevious(previous);

        Assert.Equal(5, viewModel.Number);
        Assert.Equal(model.Document.Elements.OfType<RebarBarType>().Single().Id.Value, viewModel.BarType);
        // The standard hook is kept, but the stirrup hook is not among the hooks offered for the
        // current style, so the finish becomes -1.
        Assert.Equal((standardHook, -1L), (viewModel.StartHookType, viewModel.FinishHookType));
    }
}
