// Stand-in for Revit's RevitAPI.dll (Autodesk.Revit.DB.Structure), written for DalriVio from its calls.
// A rebar set keeps the centreline of its first bar and lays the other bars along its normal; presentation,
// hidden bars and obscurity are kept per view. Host-side members: Rebar.Curves, Rebar.Normal, Rebar.Spacing,
// HostId and ExcludedPositions of a set, RebarHostData.CoverTypes, NumberingSchema.Sequences, RebarBendingDetail.HostId.
namespace Autodesk.Revit.DB.Structure;

public enum RebarPresentationMode { All, FirstLast, Middle, Select }
public enum RebarStyle { Standard, StirrupTie }
public enum RebarLayoutRule { Single, FixedNumber, MaximumSpacing, NumberWithSpacing, MinimumClearSpacing }
public enum RebarHookOrientation { Right = -1, Left = 1 }
public enum RebarHandleType { RebarPlane, StartOfBar, EndOfBar, Edge, OutOfPlaneExtent }
public enum RebarConstraintType { FixedDistanceToHostFace, ToCover, ToOtherRebar }
public enum TargetRebarConstraintType { RebarPlane, StartOfBar, EndOfBar, Edge, OutOfPlaneExtent, BarBend, HookBend }

public class RebarBarType : ElementType
{
    public double BarModelDiameter { get; set; } = 0.0524934383;
    public double StandardBendDiameter { get; set; } = 0.2099737533;
    public double StandardHookBendDiameter { get; set; } = 0.2099737533;
    public double StirrupTieBendDiameter { get; set; } = 0.1312335958;
}

public class RebarHookType : ElementType
{
    public RebarStyle Style { get; set; }
    public double HookAngle { get; set; } = Math.PI / 2;
}

public class RebarShape : ElementType
{
    public RebarStyle RebarStyle { get; set; }
}

public class RebarBendData
{
    public double BarModelDiameter { get; internal set; }
    public double BendRadius { get; internal set; }
    public double HookBendRadius { get; internal set; }
    /// <summary>The hook angles at the start and end, in degrees; 0 without a hook.</summary>
    public int HookAngle0 { get; internal set; }
    public int HookAngle1 { get; internal set; }
}

/// <summary>What Rebar and RebarInSystem share: bar positions along the normal and per-view display.</summary>
public abstract class RebarSetElement : Element
{
    private readonly Dictionary<ElementId, RebarPresentationMode> modes = new();
    private readonly Dictionary<ElementId, HashSet<int>> hidden = new();
    private readonly HashSet<ElementId> unobscured = [];
    protected RebarSetElement() { Category = Category.Of(BuiltInCategory.OST_Rebar); }

    /// <summary>Host side: the centreline of the first bar.</summary>
    public List<Curve> Curves { get; set; } = [];
    public XYZ Normal { get; set; } = XYZ.BasisX;
    public double Spacing { get; set; } = 0.5;
    public virtual int NumberOfBarPositions { get; set; } = 1;
    public HashSet<int> ExcludedPositions { get; } = [];
    public int Quantity => Enumerable.Range(0, NumberOfBarPositions).Count(DoesBarExistAtPosition);
    public ElementId HostId { get; set; } = ElementId.InvalidElementId;
    public ElementId GetHostId() => HostId;

    public bool DoesBarExistAtPosition(int barPosition) => barPosition >= 0 && barPosition < NumberOfBarPositions && !ExcludedPositions.Contains(barPosition);

    /// <summary>The centreline of a bar; with bends, each corner between two lines is rounded by an arc.</summary>
    protected IList<Curve> CurvesAt(int barPosition, bool bends = false)
    {
        var translation = Transform.CreateTranslation(Normal.Normalize() * (Spacing * barPosition));
        var curves = Curves.Select(c => c.CreateTransformed(translation)).ToList();
        var bendData = (this as Rebar)?.GetBendData();
        var radius = bendData is null ? 0 : bendData.BendRadius + bendData.BarModelDiameter / 2;
        if (!bends || radius <= 0) return curves;
        var result = new List<Curve> { curves[0] };
        for (var i = 1; i < curves.Count; i++)
        {
            if (result[^1] is not Line incoming || curves[i] is not Line outgoing || incoming.Direction.IsAlmostEqualTo(outgoing.Direction))
            {
                result.Add(curves[i]);
                continue;
            }
            var u = incoming.Direction;
            var v = outgoing.Direction;
            var angle = u.AngleTo(v);
            var cut = radius * Math.Tan(angle / 2);
            var corner = incoming.GetEndPoint(1);
            var arcStart = corner - u * cut;
            var centre = arcStart + (v - u * u.DotProduct(v)).Normalize() * radius;
            result[^1] = Line.CreateBound(incoming.GetEndPoint(0), arcStart);
            result.Add(Arc.Create(centre, radius, 0, angle, (arcStart - centre).Normalize(), u));
            result.Add(Line.CreateBound(corner + v * cut, outgoing.GetEndPoint(1)));
        }
        return result;
    }

    public bool CanApplyPresentationMode(View view) => view is not View3D && Math.Abs(Normal.DotProduct(view.ViewDirection)) < 1e-9;
    public bool HasPresentationOverrides(View view) => modes.ContainsKey(view.Id);
    public RebarPresentationMode GetPresentationMode(View view) => modes.TryGetValue(view.Id, out var m) ? m : RebarPresentationMode.All;

    public void SetPresentationMode(View view, RebarPresentationMode mode)
    {
        modes[view.Id] = mode;
        var last = NumberOfBarPositions - 1;
        hidden[view.Id] = mode switch
        {
            RebarPresentationMode.FirstLast => Enumerable.Range(1, Math.Max(0, last - 1)).ToHashSet(),
            RebarPresentationMode.Middle => Enumerable.Range(0, NumberOfBarPositions).Where(i => i != last / 2).ToHashSet(),
            _ => []
        };
    }

    public bool IsBarHidden(View view, int barIndex) => hidden.TryGetValue(view.Id, out var h) && h.Contains(barIndex);

    /// <summary>Hiding or showing a single bar puts the set in Select mode in that view.</summary>
    public void SetBarHiddenStatus(View view, int barIndex, bool hide)
    {
        if (!hidden.TryGetValue(view.Id, out var h)) hidden[view.Id] = h = [];
        if (hide) h.Add(barIndex); else h.Remove(barIndex);
        modes[view.Id] = RebarPresentationMode.Select;
    }

    public bool IsUnobscuredInView(View view) => unobscured.Contains(view.Id);
    public void SetUnobscuredInView(View view, bool unobscuredInView)
    {
        if (unobscuredInView) unobscured.Add(view.Id); else unobscured.Remove(view.Id);
    }

    /// <summary>The box around every bar of the set.</summary>
    public override BoundingBoxXYZ get_BoundingBox(View view)
    {
        var points = Enumerable.Range(0, NumberOfBarPositions).SelectMany(i => CurvesAt(i)).SelectMany(c => c.Tessellate()).ToList();
        if (points.Count == 0) return base.get_BoundingBox(view);
        return new BoundingBoxXYZ
        {
            Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
        };
    }
}

public class Rebar : RebarSetElement
{
    private readonly ElementId[] hookTypeIds = [ElementId.InvalidElementId, ElementId.InvalidElementId];
    private RebarShapeDrivenAccessor accessor;
    private RebarConstraintsManager constraintsManager;

    public RebarLayoutRule LayoutRule { get; set; } = RebarLayoutRule.Single;
    public double MaxSpacing => Spacing;
    public double ArrayLength => Spacing * (NumberOfBarPositions - 1);
    public ElementId ShapeId { get; set; } = ElementId.InvalidElementId;
    public bool BarsOnNormalSide { get; set; } = true;

    public ElementId GetShapeId() => ShapeId;
    public ElementId GetHookTypeId(int end) => hookTypeIds[end];
    public void SetHookTypeId(int end, ElementId hookTypeId) => hookTypeIds[end] = hookTypeId;
    /// <summary>
    /// Always true here; in Revit a free-form bar returns false.
    /// </summary>
    public bool IsRebarShapeDriven() => true;
    public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => accessor ??= new RebarShapeDrivenAccessor(this);
    public RebarConstraintsManager GetRebarConstraintsManager() => constraintsManager ??= new RebarConstraintsManager(this);

    public RebarBendData GetBendData()
    {
        var barType = Document.GetElement(TypeId) as RebarBarType;
        var style = (Document.GetElement(ShapeId) as RebarShape)?.RebarStyle ?? RebarStyle.Standard;
        return new RebarBendData
        {
            BarModelDiameter = barType?.BarModelDiameter ?? 0,
            BendRadius = (style == RebarStyle.Standard ? barType?.StandardBendDiameter ?? 0 : barType?.StirrupTieBendDiameter ?? 0) / 2,
            HookBendRadius = (style == RebarStyle.Standard ? barType?.StandardHookBendDiameter ?? 0 : barType?.StirrupTieBendDiameter ?? 0) / 2,
            HookAngle0 = HookAngle(0),
            HookAngle1 = HookAngle(1)
        };
        int HookAngle(int end) => Document.GetElement(hookTypeIds[end]) is RebarHookType h ? (int)Math.Round(h.HookAngle * 180 / Math.PI) : 0;
    }

    /// <summary>
    /// Only suppressBendRadius has effect: hooks are never drawn and the other flags are ignored,
    /// whereas Revit adds hook curves unless suppressHooks is set.
    /// </summary>
    public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
        MultiplanarOption multiplanarOption, int barPositionIndex) => CurvesAt(barPositionIndex, !suppressBendRadius);

    public IList<Curve> GetTransformedCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
        MultiplanarOption multiplanarOption, int barPositionIndex) => CurvesAt(barPositionIndex, !suppressBendRadius);

    public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType startHook,
        RebarHookType endHook, Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient,
        RebarHookOrientation endHookOrient, bool useExistingShapeIfPossible, bool createNewShape)
    {
        // Any shape of the same style is taken without matching the curves' geometry, and the host
        // is not checked, whereas Revit picks a shape that fits the curves and throws for a host
        // that can't take rebar. The hook orientations are ignored.
        var shape = doc.Elements.OfType<RebarShape>().FirstOrDefault(s => s.RebarStyle == style && useExistingShapeIfPossible)
                    ?? (createNewShape ? doc.Add(new RebarShape { RebarStyle = style, Name = "Shape " + style }) : null);
        if (shape is null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No rebar shape matches the curves.");
        var rebar = doc.Add(new Rebar { TypeId = barType.Id, ShapeId = shape.Id, HostId = host.Id, Normal = norm.Normalize(), Curves = curves.ToList() });
        rebar.SetHookTypeId(0, startHook?.Id ?? ElementId.InvalidElementId);
        rebar.SetHookTypeId(1, endHook?.Id ?? ElementId.InvalidElementId);
        return rebar;
    }
}

public class RebarInSystem : RebarSetElement
{
    /// <summary>
    /// Bends are never rounded here, whatever suppressBendRadius says, since CurvesAt finds no bend
    /// data for a set that is not a Rebar.
    /// </summary>
    public IList<Curve> GetTransformedCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius, int barPositionIndex) =>
        CurvesAt(barPositionIndex);
}

public class RebarShapeDrivenAccessor
{
    private readonly Rebar rebar;
    internal RebarShapeDrivenAccessor(Rebar rebar) { this.rebar = rebar; }
    public XYZ Normal => rebar.Normal;
    public bool UseRebarConstraintsToProduceVaryingBars { get; set; }
    public bool BarsOnNormalSide => rebar.BarsOnNormalSide;
    public double ArrayLength => rebar.ArrayLength;
    public IList<Curve> ComputeDrivingCurves() => rebar.Curves.ToList();

    private void Layout(RebarLayoutRule rule, int number, double spacing, bool barsOnNormalSide)
    {
        rebar.LayoutRule = rule;
        rebar.NumberOfBarPositions = Math.Max(1, number);
        rebar.Spacing = spacing;
        rebar.BarsOnNormalSide = barsOnNormalSide;
    }

    /// <summary>
    /// Worked example: 5 bars over an array length of 2 give a spacing of 2 / 4 = 0.5. The
    /// includeFirstBar and includeLastBar arguments are ignored here, whereas Revit drops those
    /// bars when they are false.
    /// </summary>
    public void SetLayoutAsFixedNumber(int numberOfBarPositions, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar) =>
        Layout(RebarLayoutRule.FixedNumber, numberOfBarPositions, numberOfBarPositions > 1 ? arrayLength / (numberOfBarPositions - 1) : 0, barsOnNormalSide);

    public void SetLayoutAsMaximumSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
    {
        // Worked example: a length of 2 at most 0.6 apart gives ceil(3.33) + 1 = 5 bars at 0.5.
        // The 1e-9 keeps an exact multiple such as 2 / 0.5 from rounding up to an extra bar.
        var number = (int)Math.Ceiling(arrayLength / spacing - 1e-9) + 1;
        Layout(RebarLayoutRule.MaximumSpacing, number, number > 1 ? arrayLength / (number - 1) : spacing, barsOnNormalSide);
    }

    public void SetLayoutAsMinimumClearSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
    {
        var diameter = (rebar.Document.GetElement(rebar.TypeId) as RebarBarType)?.BarModelDiameter ?? 0;
        // Worked example: a length of 2, clear spacing 0.45 and diameter 0.05 give floor(2 / 0.5)
        // + 1 = 5 bars at 0.5 centre to centre.
        var number = (int)Math.Floor(arrayLength / (spacing + diameter) + 1e-9) + 1;
        Layout(RebarLayoutRule.MinimumClearSpacing, number, number > 1 ? arrayLength / (number - 1) : spacing, barsOnNormalSide);
    }

    public void SetLayoutAsNumberWithSpacing(int numberOfBarPositions, double spacing, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar) =>
        Layout(RebarLayoutRule.NumberWithSpacing, numberOfBarPositions, spacing, barsOnNormalSide);
}

public class RebarCoverType : ElementType
{
    public double CoverDistance { get; set; }
}

public class RebarHostData
{
    /// <summary>
    /// Only these four categories count as hosts in this stub; Revit accepts others, such as
    /// structural columns.
    /// </summary>
    private static readonly BuiltInCategory[] hostCategories =
        [BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors];
    private readonly Element host;
    private RebarHostData(Element host) { this.host = host; }
    public static bool IsValidHost(Element element) => element.Category is { } c && hostCategories.Contains(c.BuiltInCategory);
    public static RebarHostData GetRebarHostData(Element host) => IsValidHost(host) ? new RebarHostData(host) : null;
    /// <summary>The faces of the host's solids, each exposed to the outside.</summary>
    public IList<Reference> GetExposedFaces() =>
        host.get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>().SelectMany(s => s.Faces)
            .Select(f => new Reference(host, f.Id, ElementReferenceType.REFERENCE_TYPE_SURFACE)).ToList();
    public bool IsFaceExposed(Reference face) => GetExposedFaces().Any(face.EqualTo);
    /// <summary>Host side: the cover of the host's faces.</summary>
    public static Dictionary<ElementId, ElementId> CoverTypes { get; } = new();
    /// <summary>
    /// The face argument is ignored: one cover type per host applies to all its faces, unlike
    /// Revit, where each face can have its own.
    /// </summary>
    public RebarCoverType GetCoverType(Reference face) => CoverTypes.TryGetValue(host.Id, out var id) ? host.Document.GetElement(id) as RebarCoverType : null;
}

public class NumberingSchemaTypes
{
    public static class StructuralNumberingSchemas
    {
        public static string Rebar => "Rebar";
    }
}

public class NumberingSchema : Element
{
    public string SchemaType { get; set; }
    /// <summary>Host side: the partitions in use.</summary>
    public List<string> Sequences { get; } = [];
    public static NumberingSchema GetNumberingSchema(Document document, string schemaType) =>
        document.Elements.OfType<NumberingSchema>().FirstOrDefault(s => s.SchemaType == schemaType)
        ?? new NumberingSchema { SchemaType = schemaType, Document = document };
    /// <summary>The partitions used by the rebar of the document, with those recorded on the schema.</summary>
    public IList<string> GetNumberingSequences() =>
        Sequences.Concat(Document.Elements.OfType<Rebar>().Select(r => r.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM).AsString()))
            .Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
}

public class RebarBendingDetail : Element
{
    public RebarBendingDetail() { Category = Category.Of(BuiltInCategory.OST_RebarBendingDetails); }
    public ElementId HostId { get; set; }
    public static ElementId GetHost(Element bendingDetail) => (bendingDetail as RebarBendingDetail)?.HostId ?? ElementId.InvalidElementId;
}
