// Stand-in for Revit's RevitAPI.dll: the constraints manager of a shape-driven bar. Its handles are the bar's
// start, end, one edge per driving segment, the bar plane and the out-of-plane extent; candidates tie a handle
// to a host face (to cover, or at a fixed distance) or to another bar, with distances measured on the model.
namespace Autodesk.Revit.DB.Structure;

public class RebarConstrainedHandle
{
    internal RebarConstrainedHandle(Rebar rebar, RebarHandleType type, int edgeNumber) { Rebar = rebar; HandleType = type; EdgeNumber = edgeNumber; }
    internal Rebar Rebar { get; }
    internal RebarHandleType HandleType { get; }
    internal int EdgeNumber { get; }
    public RebarHandleType GetHandleType() => HandleType;
    public int GetEdgeNumber() => EdgeNumber;
    public bool IsValid() => Rebar.IsValidObject;

    /// <summary>The point of the bar that the handle stands for.</summary>
    internal XYZ Position
    {
        get
        {
            var curves = Rebar.Curves;
            return HandleType switch
            {
                RebarHandleType.StartOfBar => curves[0].GetEndPoint(0),
                RebarHandleType.EndOfBar => curves[^1].GetEndPoint(1),
                RebarHandleType.Edge => curves[EdgeNumber].Evaluate(0.5, true),
                RebarHandleType.OutOfPlaneExtent => curves[0].GetEndPoint(0) + Rebar.Normal * Rebar.ArrayLength,
                _ => curves[0].GetEndPoint(0)
            };
        }
    }

    internal bool SameAs(RebarConstrainedHandle other) => other.HandleType == HandleType && other.EdgeNumber == EdgeNumber;
}

public class RebarConstraint
{
    private double distance;
    private bool useClearBarSpacing;
    internal RebarConstrainedHandle Handle { get; init; }
    internal RebarConstraintType Type { get; init; }
    internal Element Target { get; init; }
    internal Reference FaceReference { get; init; }
    internal TargetRebarConstraintType TargetType { get; init; }
    internal int TargetEdge { get; init; } = -1;
    internal int TargetBend { get; init; } = -1;
    internal int TargetHookEnd { get; init; } = -1;
    internal double Distance { get => distance; init => distance = value; }

    public RebarConstraintType GetConstraintType() => Type;
    public Element GetTargetElement() => Target;
    public bool IsToCover() => Type == RebarConstraintType.ToCover;
    public bool IsFixedDistanceToHostFace() => Type == RebarConstraintType.FixedDistanceToHostFace;
    public bool IsToHostFaceOrCover() => Type != RebarConstraintType.ToOtherRebar;
    public bool IsToOtherRebar() => Type == RebarConstraintType.ToOtherRebar;
    public Reference GetTargetHostFaceReference() => FaceReference;
    /// <summary>
    /// This stub ignores targetIndex and the transform, whereas Revit uses the index to choose the
    /// target and writes the face's transform into the argument.
    /// </summary>
    public GeometryObject GetTargetHostFaceAndTransform(int targetIndex, Transform transform) => Target.GetGeometryObjectFromReference(FaceReference);
    public double GetDistanceToTargetCover() => distance;
    public double GetDistanceToTargetHostFace() => distance;
    public double GetDistanceToTargetRebar() => distance;
    /// <summary>
    /// The cover, host-face and rebar distances all read and write one field, whatever the
    /// constraint's type, whereas Revit accepts each of them only on constraints of its own kind.
    /// </summary>
    public void SetDistanceToTargetCover(double value) => distance = value;
    public void SetDistanceToTargetHostFace(double value) => distance = value;
    public void SetDistanceToTargetRebar(double value) => distance = value;
    public TargetRebarConstraintType GetTargetRebarConstraintType() => TargetType;
    public int GetTargetRebarEdgeNumber() => TargetEdge;
    public int GetTargetRebarBendNumber() => TargetBend;
    public int GetTargetRebarHookBarEnd() => TargetHookEnd;
    /// <summary>
    /// This stub always returns 0, whereas Revit returns the angle on the target bar's bend or hook
    /// bend.
    /// </summary>
    public double GetTargetRebarAngleOnBarOrHookBend() => 0;
    public bool IsUsingClearBarSpacing() => useClearBarSpacing;
    public void SetToUseClearBarSpacing(bool value) => useClearBarSpacing = value;
}

public class RebarConstraintsManager
{
    private readonly Rebar rebar;
    private readonly List<RebarConstraint> preferred = [];
    internal RebarConstraintsManager(Rebar rebar) { this.rebar = rebar; }

    public IList<RebarConstrainedHandle> GetAllHandles()
    {
        var handles = new List<RebarConstrainedHandle>
        {
            new(rebar, RebarHandleType.RebarPlane, -1), new(rebar, RebarHandleType.OutOfPlaneExtent, -1),
            new(rebar, RebarHandleType.StartOfBar, -1), new(rebar, RebarHandleType.EndOfBar, -1)
        };
        handles.AddRange(rebar.Curves.Select((_, i) => new RebarConstrainedHandle(rebar, RebarHandleType.Edge, i)));
        return handles;
    }

    public IList<RebarConstrainedHandle> GetAllConstrainedHandles() => preferred.Select(c => c.Handle).ToList();

    public RebarConstraint GetCurrentConstraintOnHandle(RebarConstrainedHandle handle) => preferred.FirstOrDefault(c => c.Handle.SameAs(handle));

    public void SetPreferredConstraint(RebarConstraint constraint)
    {
        preferred.RemoveAll(c => c.Handle.SameAs(constraint.Handle));
        preferred.Add(constraint);
    }

    /// <summary>
    /// This stub ignores the handle argument, so the constraint's own handle picks which preferred
    /// constraint it replaces, whereas Revit applies the constraint to the handle that is passed.
    /// </summary>
    public void SetPreferredConstraintForHandle(RebarConstrainedHandle handle, RebarConstraint constraint) => SetPreferredConstraint(constraint);

    /// <summary>To cover and at a fixed distance, for a planar face of the bar's host.</summary>
    public IList<RebarConstraint> GetConstraintCandidatesForHandle(RebarConstrainedHandle handle, Reference face)
    {
        var host = rebar.Document.GetElement(face);
        if (host?.GetGeometryObjectFromReference(face) is not PlanarFace planarFace) return [];
        var distance = (handle.Position - planarFace.Origin).DotProduct(planarFace.FaceNormal);
        return new[] { RebarConstraintType.ToCover, RebarConstraintType.FixedDistanceToHostFace }
            .Select(type => new RebarConstraint { Handle = handle, Type = type, Target = host, FaceReference = face, Distance = distance })
            .ToList();
    }

    /// <summary>The candidates towards another bar (or the faces of the host, when the host's id is given).</summary>
    public IList<RebarConstraint> GetConstraintCandidatesForHandle(RebarConstrainedHandle handle, ElementId targetId)
    {
        var target = rebar.Document.GetElement(targetId);
        if (target is not Rebar other)
            return target is null ? [] : RebarHostData.GetRebarHostData(target)?.GetExposedFaces()
                .SelectMany(f => GetConstraintCandidatesForHandle(handle, f)).ToList() ?? [];

        RebarConstraint ToRebar(TargetRebarConstraintType type, XYZ point, int edge = -1, int bend = -1, int hookEnd = -1) => new()
        {
            Handle = handle, Type = RebarConstraintType.ToOtherRebar, Target = other, TargetType = type, TargetEdge = edge,
            TargetBend = bend, TargetHookEnd = hookEnd, Distance = (handle.Position - point).DotProduct(other.Normal)
        };

        var curves = other.Curves;
        var candidates = new List<RebarConstraint>
        {
            ToRebar(TargetRebarConstraintType.RebarPlane, curves[0].GetEndPoint(0)),
            ToRebar(TargetRebarConstraintType.OutOfPlaneExtent, curves[0].GetEndPoint(0) + other.Normal * other.ArrayLength),
            ToRebar(TargetRebarConstraintType.StartOfBar, curves[0].GetEndPoint(0)),
            ToRebar(TargetRebarConstraintType.EndOfBar, curves[^1].GetEndPoint(1))
        };
        candidates.AddRange(curves.Select((c, i) => ToRebar(TargetRebarConstraintType.Edge, c.Evaluate(0.5, true), i)));
        candidates.AddRange(curves.Skip(1).Select((c, i) => ToRebar(TargetRebarConstraintType.BarBend, c.GetEndPoint(0), i, i + 1)));
        for (var end = 0; end < 2; end++)
            if (other.GetHookTypeId(end) != ElementId.InvalidElementId)
                candidates.Add(ToRebar(TargetRebarConstraintType.HookBend, end == 0 ? curves[0].GetEndPoint(0) : curves[^1].GetEndPoint(1), hookEnd: end));
        return candidates;
    }

    /// <summary>The candidates towards the faces of the bar's host.</summary>
    public IList<RebarConstraint> GetConstraintCandidatesForHandle(RebarConstrainedHandle handle) =>
        GetConstraintCandidatesForHandle(handle, rebar.HostId);
}
