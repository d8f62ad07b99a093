/*
 * Checks how ElementFilterUtils.SelectElements chooses rebar from a preselection, a pick, a yes/no
 * question or the active view, and checks RebarUtils.GetElementIdsRefdByMRA. Each test gets a
 * fresh Model with a plan view. Picks and dialog answers are queued before the call, and the
 * queues are read in order.
 */
using DalriVio.Core;

namespace DalriVio.Tests;

public class ElementFilterUtilsTests
{
    private readonly Model model = new();

    /// <summary>
    /// Always asks for OST_Rebar in the active UI document; the two flags pass through unchanged.
    /// </summary>
    private ICollection<ElementId> Select(bool manualSelection, bool defaultSelectAll) =>
        ElementFilterUtils.SelectElements(model.UiDocument, BuiltInCategory.OST_Rebar, manualSelection, defaultSelectAll).ToElementIds();

    [Fact]
    public void APreselectionWithoutTheCategoryFallsThroughToThePick()
    {
        var picked = model.AddRebar();
        model.AddRebar(y: 2);
        var beam = model.AddBeam();
        // The preselection holds only a beam, so it does not count, and the queued pick is used
        // instead of the view's two bars.
        model.Select(beam);
        // The beam in the pick is refused by the category filter.
        model.UiDocument.Selection.Picks.Enqueue([new Reference(beam), new Reference(picked)]);

        Assert.Equal([picked.Id], Select(true, true));
    }

    [Fact]
    public void ACancelledPickGivesNothingAndAsksNothing()
    {
        model.AddRebar();
        // With no pick queued the pick counts as cancelled, so the Yes must stay unread.
        TaskDialog.Answers.Enqueue(TaskDialogResult.Yes);

        Assert.Empty(Select(true, true));
        Assert.Single(TaskDialog.Answers);
        // Answers is shared across tests, so the unread Yes would otherwise answer a later test's
        // question.
        TaskDialog.Answers.Clear();
    }

    [Fact]
    public void AnEmptyPickAsksAndYesGivesTheRebarOfTheView()
    {
        var bar = model.AddRebar();
        // An empty pick differs from a cancelled one: it leads to the question.
        model.UiDocument.Selection.Picks.Enqueue([]);
        TaskDialog.Answers.Enqueue(TaskDialogResult.Yes);

        // Yes takes the view's rebar even though defaultSelectAll is false.
        Assert.Equal([bar.Id], Select(true, false));

        model.UiDocument.Selection.Picks.Enqueue([]);
        TaskDialog.Answers.Enqueue(TaskDialogResult.No);
        // No gives nothing even though defaultSelectAll is true.
        Assert.Empty(Select(true, true));
    }

    [Fact]
    public void WithoutManualSelectionOnlyDefaultSelectAllTakesTheView()
    {
        var bar = model.AddRebar();

        Assert.Equal([bar.Id], Select(false, true));
        // Without a pick and without defaultSelectAll, nothing is asked and nothing is taken.
        Assert.Empty(Select(false, false));
    }

    [Fact]
    public void ASheetGivesTheElementsOfItsViewportsViews()
    {
        var shown = model.AddRebar();
        var hidden = model.AddRebar(y: 2);
        // The hidden bar shows only through the sheet's plan viewport, and it must still be left
        // out there.
        model.Plan.HiddenElementIds.Add(hidden.Id);
        var schedule = model.Document.Add(new ViewSchedule());
        var sheet = model.Document.Add(new ViewSheet());
        sheet.Viewports.Add(model.Document.Add(new Viewport { ViewId = model.Plan.Id }).Id);
        sheet.Viewports.Add(model.Document.Add(new Viewport { ViewId = schedule.Id }).Id);

        model.UiDocument.ActiveView = sheet;
        Assert.Equal([shown.Id], Select(false, true));

        model.UiDocument.ActiveView = schedule;
        // A schedule holds no rebar, so the schedule viewport adds nothing to the sheet's result.
        Assert.Empty(Select(false, true));
    }

    [Fact]
    public void GetElementIdsRefdByMraGivesEachReferencedElementOnce()
    {
        var first = model.AddRebar();
        var second = model.AddRebar(y: 2);
        var dimension = new Dimension();
        // The references run second, first, second, so the result keeps first-seen order and drops
        // the repeat.
        dimension.References.AddRange([new Reference(second), new Reference(first), new Reference(second)]);
        model.Document.Add(dimension);
        var annotation = model.Document.Add(new MultiReferenceAnnotation { DimensionId = dimension.Id });

        Assert.Equal([second.Id, first.Id], RebarUtils.GetElementIdsRefdByMRA(annotation));
    }
}
