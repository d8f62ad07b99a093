// Stand-in for Revit's RevitAPI.dll: tags, dimensions and multi-rebar annotations, kept as view-owned
// elements of the in-memory document. Host side: IndependentTag.TaggedIds, Dimension.References.
namespace Autodesk.Revit.DB;

public class IndependentTag : Element
{
    public IndependentTag() { Category = Category.Of(BuiltInCategory.OST_RebarTags); Location = new Location(); }
    public List<ElementId> TaggedIds { get; } = [];
    public TagOrientation TagOrientation { get; set; }
    public double RotationAngle { get; set; }
    public ISet<ElementId> GetTaggedLocalElementIds() => TaggedIds.ToHashSet();
    /// <summary>A box of the tag's size around its head.</summary>
    public override BoundingBoxXYZ get_BoundingBox(View view)
    {
        // The box is a fixed 1 by 0.25 rectangle centred on the tag's location, whatever its text,
        // view or orientation, whereas Revit measures the tag as it is drawn in the view.
        var half = new XYZ(0.5, 0.125, 0);
        return new BoundingBoxXYZ { Min = Location.Point - half, Max = Location.Point + half };
    }
}

public class ReferenceArray : List<Reference>
{
    public int Size => Count;
    public bool IsEmpty => Count == 0;
}

public class Dimension : Element
{
    public Dimension() { Category = Category.Of(BuiltInCategory.OST_Dimensions); }
    public ReferenceArray References { get; } = [];
}

public class MultiReferenceAnnotationType : ElementType
{
    public MultiReferenceAnnotationType() { Category = Category.Of(BuiltInCategory.OST_MultiReferenceAnnotations); }
}

public class MultiReferenceAnnotationOptions(MultiReferenceAnnotationType type)
{
    private readonly List<ElementId> elementIds = [];
    public MultiReferenceAnnotationType Type => type;
    public XYZ DimensionLineDirection { get; set; }
    public XYZ DimensionLineOrigin { get; set; }
    public XYZ DimensionPlaneNormal { get; set; }
    public XYZ TagHeadPosition { get; set; }
    public bool TagHasLeader { get; set; }
    public void SetElementsToDimension(ICollection<ElementId> ids) { elementIds.Clear(); elementIds.AddRange(ids); }
    public ICollection<ElementId> GetElementsToDimension() => elementIds.ToList();
}

public class MultiReferenceAnnotation : Element
{
    public MultiReferenceAnnotation() { Category = Category.Of(BuiltInCategory.OST_MultiReferenceAnnotations); }
    public ElementId DimensionId { get; set; } = ElementId.InvalidElementId;
    public ElementId TagId { get; set; } = ElementId.InvalidElementId;

    /// <summary>The dimension line must lie in the view plane, across the elements, and every element must exist.</summary>
    public static bool AreReferencesValidForLinearDimension(Document document, ElementId viewId, MultiReferenceAnnotationOptions options)
    {
        var view = document.GetElement(viewId) as View;
        var ids = options.GetElementsToDimension();
        return view is not null && ids.Count > 0 && ids.All(id => document.GetElement(id) is not null)
               && !options.DimensionLineDirection.IsZeroLength()
               && Math.Abs(options.DimensionLineDirection.Normalize().DotProduct(view.ViewDirection)) < 1e-9;
    }

    /// <summary>Adds the annotation with its dimension over the elements and its tag at the head position.</summary>
    public static MultiReferenceAnnotation Create(Document document, ElementId viewId, MultiReferenceAnnotationOptions options)
    {
        var dimension = new Dimension { OwnerViewId = viewId };
        var tag = new IndependentTag { OwnerViewId = viewId, Location = new Location { Point = options.TagHeadPosition } };
        foreach (var id in options.GetElementsToDimension())
        {
            dimension.References.Add(new Reference(document.GetElement(id)));
            tag.TaggedIds.Add(id);
        }
        document.Add(dimension);
        document.Add(tag);
        return document.Add(new MultiReferenceAnnotation { OwnerViewId = viewId, TypeId = options.Type.Id, DimensionId = dimension.Id, TagId = tag.Id });
    }
}
