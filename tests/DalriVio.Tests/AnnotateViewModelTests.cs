/*
 * Checks AnnotateViewModel against a fresh Model, which xUnit builds anew with each test instance,
 * so no test sees another's annotation types or bars. The tests cover three things: listing the
 * document's multi-reference annotation type names, taking the type and bar presentation mode from
 * an existing annotation, and carrying a previous dialog's choices over to a new document.
 */
using DalriVio.ViewModels;

namespace DalriVio.Tests;

public class AnnotateViewModelTests
{
    private readonly Model model = new();

    [Fact]
    public void TheAnnotationTypesComeFromTheDocument()
    {
        model.Document.Add(new MultiReferenceAnnotationType { Name = "Bars" });
        model.Document.Add(new MultiReferenceAnnotationType { Name = "Sets" });

        var viewModel = new AnnotateViewModel(model.Document);

        Assert.Equal(["Bars", "Sets"], viewModel.MRATypes.Keys);
        Assert.Equal("Bars", viewModel.MRAType);
        Assert.Equal(BarPresMode.All, viewModel.BarPresMode);
    }

    /// <summary>
    /// Builds an annotation in the plan that refers to the given bars, on a type named Sets; each
    /// call adds yet another type of that name to the document.
    /// </summary>
    private MultiReferenceAnnotation Annotation(params Rebar[] bars)
    {
        var type = model.Document.Add(new MultiReferenceAnnotationType { Name = "Sets" });
        var options = new MultiReferenceAnnotationOptions(type) { DimensionLineDirection = XYZ.BasisY };
        options.SetElementsToDimension(bars.Select(x => x.Id).ToList());
        return MultiReferenceAnnotation.Create(model.Document, model.Plan.Id, options);
    }

    [Fact]
    public void UseSelectionTakesMiddleOnlyWhenEveryBarShowsTheMiddle()
    {
        var first = model.AddRebar(positions: 3);
        var second = model.AddRebar(positions: 3, y: 5);
        first.SetPresentationMode(model.Plan, RebarPresentationMode.Middle);
        second.SetPresentationMode(model.Plan, RebarPresentationMode.Middle);
        var viewModel = new AnnotateViewModel(model.Document);

        viewModel.UseSelection(Annotation(first, second));
        Assert.Equal((BarPresMode.Middle, "Sets"), (viewModel.BarPresMode, viewModel.MRAType));

        // Once one bar no longer shows the middle, the annotation cannot give Middle, so the
        // Select chosen just before stays.
        second.SetPresentationMode(model.Plan, RebarPresentationMode.FirstLast);
        viewModel.BarPresMode = BarPresMode.Select;
        viewModel.UseSelection(Annotation(first, second));
        Assert.Equal(BarPresMode.Select, viewModel.BarPresMode);
    }

    [Fact]
    public void UsePreviousKeepsTheTypeOnlyIfThisDocumentHasIt()
    {
        model.Document.Add(new MultiReferenceAnnotationType { Name = "Bars" });
        model.Document.Add(new MultiReferenceAnnotationType { Name = "Sets" });
        var viewModel = new AnnotateViewModel(model.Document);

        viewModel.UsePrevious(new AnnotateViewModel { MRAType = "Sets", BarPresMode = BarPresMode.Middle });
        Assert.Equal(("Sets", BarPresMode.Middle), (viewModel.MRAType, viewModel.BarPresMode));

        // Elsewhere is no type of this document, so the type stays Sets while the presentation
        // mode is still taken over.
        viewModel.UsePrevious(new AnnotateViewModel { MRAType = "Elsewhere", BarPresMode = BarPresMode.FirstLast });
        Assert.Equal(("Sets", BarPresMode.FirstLast), (viewModel.MRAType, viewModel.BarPresMode));
    }
}
