// Stand-in for Revit's RevitAPI.dll: views, levels, sheets and viewports, with the host-side members that
// set them up (ViewDirection, UpDirection, Origin, CropShape, the view range, HiddenElementIds).
namespace Autodesk.Revit.DB;

public class View : Element
{
    private readonly HashSet<ElementId> hiddenCategories = [];
    private readonly Dictionary<ElementId, OverrideGraphicSettings> overrides = new();
    public View() { Category = Category.Of(BuiltInCategory.OST_Views); }
    public ViewType ViewType { get; set; }
    public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
    public XYZ UpDirection { get; set; } = XYZ.BasisY;
    public XYZ RightDirection => UpDirection.CrossProduct(ViewDirection);
    public XYZ Origin { get; set; } = XYZ.Zero;
    public bool CropBoxActive { get; set; }
    /// <summary>Host side: the crop region, in model coordinates.</summary>
    public List<CurveLoop> CropShape { get; set; } = [];
    /// <summary>Host side: the model elements hidden in this view.</summary>
    public HashSet<ElementId> HiddenElementIds { get; } = [];

    public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId);
    public void SetCategoryHidden(ElementId categoryId, bool hide)
    {
        var changed = hide ? hiddenCategories.Add(categoryId) : hiddenCategories.Remove(categoryId);
        if (changed) Document.undoLog.Add(() => { if (hide) hiddenCategories.Remove(categoryId); else hiddenCategories.Add(categoryId); });
    }
    public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings settings) => overrides[elementId] = settings;
    public OverrideGraphicSettings GetElementOverrides(ElementId elementId) => overrides.TryGetValue(elementId, out var o) ? o : new OverrideGraphicSettings();
    public ViewCropRegionShapeManager GetCropRegionShapeManager() => new(this);

    /// <summary>The view's frame: origin and right, up and view directions as the transform's bases.</summary>
    public override BoundingBoxXYZ get_BoundingBox(View view) => new()
    {
        Transform = new Transform(Transform.Identity) { Origin = Origin, BasisX = RightDirection, BasisY = UpDirection, BasisZ = ViewDirection },
        Min = XYZ.Zero, Max = XYZ.Zero
    };

    /// <summary>
    /// Decides visibility from owner view, hidden elements and hidden categories alone; crop
    /// region, view range, filters and phases play no part, unlike Revit.
    /// </summary>
    internal bool Shows(Element element) =>
        element.OwnerViewId == Id ||
        (!element.ViewSpecific && element is not View and not ElementType && element.Category is not null &&
         !HiddenElementIds.Contains(element.Id) && !hiddenCategories.Contains(element.Category.Id));
}

public class ViewCropRegionShapeManager
{
    private readonly View view;
    internal ViewCropRegionShapeManager(View view) { this.view = view; }
    public IList<CurveLoop> GetCropShape() => view.CropShape.Select(CurveLoop.CreateViaCopy).ToList();
}

public class OverrideGraphicSettings
{
    public bool Halftone { get; private set; }
    public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
}

public class Level : Element
{
    public Level() { Category = Category.Of(BuiltInCategory.OST_Levels); }
    public double Elevation { get; set; }
}

public class PlanViewRange
{
    private readonly Dictionary<PlanViewPlane, (ElementId level, double offset)> planes = new();
    public ElementId GetLevelId(PlanViewPlane plane) => planes.TryGetValue(plane, out var p) ? p.level : ElementId.InvalidElementId;
    public double GetOffset(PlanViewPlane plane) => planes.TryGetValue(plane, out var p) ? p.offset : 0;
    public void SetLevelId(PlanViewPlane plane, ElementId levelId) => planes[plane] = (levelId, GetOffset(plane));
    public void SetOffset(PlanViewPlane plane, double offset) => planes[plane] = (GetLevelId(plane), offset);
}

public class ViewPlan : View
{
    private PlanViewRange viewRange = new();
    public ViewPlan() { ViewType = ViewType.FloorPlan; }
    public Level GenLevel { get; set; }
    public PlanViewRange GetViewRange() => viewRange;
    public void SetViewRange(PlanViewRange range) => viewRange = range;
}

public class ViewSection : View
{
    public ViewSection() { ViewType = ViewType.Section; }
    public bool SplitSection { get; set; }
    public bool IsSplitSection() => SplitSection;
}

public class ViewOrientation3D
{
    public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
    {
        EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
    }
    public XYZ EyePosition { get; }
    public XYZ UpDirection { get; }
    public XYZ ForwardDirection { get; }
}

public class View3D : View
{
    public View3D() { ViewType = ViewType.ThreeD; }
    public bool IsLocked { get; set; }
    public bool IsPerspective { get; set; }
    public ViewOrientation3D GetOrientation() => new(Origin, UpDirection, ViewDirection.Negate());
    public void SetOrientation(ViewOrientation3D orientation)
    {
        Origin = orientation.EyePosition; UpDirection = orientation.UpDirection; ViewDirection = orientation.ForwardDirection.Negate();
    }
}

public class ViewFamilyType : ElementType
{
    public PlanViewDirection PlanViewDirection { get; set; }
}

public class Viewport : Element
{
    public Viewport() { Category = Category.Of(BuiltInCategory.OST_Viewports); }
    public ElementId ViewId { get; set; }
}

public class ViewSheet : View
{
    public ViewSheet() { ViewType = ViewType.DrawingSheet; }
    public List<ElementId> Viewports { get; } = [];
    public ISet<ElementId> GetAllViewports() => new HashSet<ElementId>(Viewports);
}

public class ViewSchedule : View
{
    public ViewSchedule() { ViewType = ViewType.Schedule; }
}
