using DalriVio.Commands;

namespace DalriVio.Tests;

public class SelectCommandsTests
{
    [Fact]
    public void SelectRebarWithoutAnnotationLeavesOnlyTheBarWithNoTagOrAnnotation()
    {
        var model = new Model();
        var tagged = model.AddRebar();
        var annotated = model.AddRebar(y: 2);
        var free = model.AddRebar(y: 4);
        var tag = new IndependentTag { OwnerViewId = model.Plan.Id };
        tag.TaggedIds.Add(tagged.Id);
        model.Document.Add(tag);
        var dimension = new Dimension { OwnerViewId = model.Plan.Id };
        dimension.References.Add(new Reference(annotated));
        model.Document.Add(dimension);
        model.Document.Add(new MultiReferenceAnnotation { OwnerViewId = model.Plan.Id, DimensionId = dimension.Id });

        model.Run<SelectRebarWithoutAnnotation>();

        Assert.Equal([free.Id], model.UiDocument.Selection.GetElementIds());
    }
}
