// Stand-in for Revit's RevitAPI.dll: solids made by extrusion, their planar faces and edges, and the
// clipping of curves by a solid. Written for DalriVio from its calls.
namespace Autodesk.Revit.DB;

public class Edge : GeometryObject
{
    private readonly Curve curve;
    internal Edge(Curve curve) { this.curve = curve; }
    public Curve AsCurve() => curve;
    public double ApproximateLength => curve.Length;
}

public class EdgeArray : List<Edge>
{
    public int Size => Count;
    public bool IsEmpty => Count == 0;
    public Edge get_Item(int index) => this[index];
}

public class EdgeArrayArray : List<EdgeArray>
{
    public int Size => Count;
    public bool IsEmpty => Count == 0;
    public EdgeArray get_Item(int index) => this[index];
}

public abstract class Face : GeometryObject
{
    public EdgeArrayArray EdgeLoops { get; } = [];
    public abstract XYZ ComputeNormal(UV point);
    public abstract bool IsInside(UV point);
    public abstract XYZ Evaluate(UV point);
    public abstract IntersectionResult Project(XYZ point);
}

public class IntersectionResult
{
    public XYZ XYZPoint { get; internal set; }
    public UV UVPoint { get; internal set; }
    public double Distance { get; internal set; }
    public double Parameter { get; internal set; }
}

/// <summary>A planar face bounded by the polygon of its outer edge loop.</summary>
public class PlanarFace : Face
{
    public PlanarFace(XYZ origin, XYZ xVector, XYZ normal, IList<Curve> outerLoop)
    {
        Origin = origin;
        FaceNormal = normal.Normalize();
        XVector = xVector.Normalize();
        YVector = FaceNormal.CrossProduct(XVector);
        var loop = new EdgeArray();
        loop.AddRange(outerLoop.Select(c => new Edge(c)));
        EdgeLoops.Add(loop);
    }
    public XYZ Origin { get; }
    public XYZ FaceNormal { get; }
    public XYZ XVector { get; }
    public XYZ YVector { get; }
    public override XYZ ComputeNormal(UV point) => FaceNormal;
    public override XYZ Evaluate(UV point) => Origin + XVector * point.U + YVector * point.V;
    private UV ToUV(XYZ p) => new((p - Origin).DotProduct(XVector), (p - Origin).DotProduct(YVector));
    public override bool IsInside(UV point) =>
        Polygon.Contains(EdgeLoops[0].SelectMany(e => e.AsCurve().Tessellate().Skip(1)).Select(ToUV).ToList(), point);
    public override IntersectionResult Project(XYZ point)
    {
        var uv = ToUV(point);
        if (!IsInside(uv)) return null;
        return new IntersectionResult { UVPoint = uv, XYZPoint = Evaluate(uv), Distance = Math.Abs((point - Origin).DotProduct(FaceNormal)) };
    }
}

internal static class Polygon
{
    internal static bool Contains(IList<UV> polygon, UV p)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            if (OnSegment(a, b, p)) return true;
            if ((a.V > p.V) != (b.V > p.V) && p.U < (b.U - a.U) * (p.V - a.V) / (b.V - a.V) + a.U)
                inside = !inside;
        }
        return inside;
    }

    private static bool OnSegment(UV a, UV b, UV p)
    {
        var cross = (b.U - a.U) * (p.V - a.V) - (b.V - a.V) * (p.U - a.U);
        if (Math.Abs(cross) > 1e-9) return false;
        var dot = (p.U - a.U) * (b.U - a.U) + (p.V - a.V) * (b.V - a.V);
        return dot >= -1e-9 && dot <= (b.U - a.U) * (b.U - a.U) + (b.V - a.V) * (b.V - a.V) + 1e-9;
    }
}

public class FaceArray : List<Face>
{
    public int Size => Count;
    public bool IsEmpty => Count == 0;
    public Face get_Item(int index) => this[index];
}

public enum SolidCurveIntersectionMode { CurveSegmentsInside, CurveSegmentsOutside }

public class SolidCurveIntersectionOptions
{
    public SolidCurveIntersectionMode ResultType { get; set; }
}

public class SolidCurveIntersection
{
    private readonly List<Curve> segments;
    internal SolidCurveIntersection(List<Curve> segments) { this.segments = segments; }
    public int SegmentCount => segments.Count;
    public Curve GetCurveSegment(int index) => segments[index];
}

/// <summary>A prism: planar profile loops swept along a direction.</summary>
public class Solid : GeometryObject
{
    private readonly List<List<UV>> profiles;
    private readonly Plane plane;
    private readonly XYZ direction;
    private readonly double distance;

    internal Solid(IList<CurveLoop> loops, XYZ direction, double distance)
    {
        plane = loops[0].GetPlane();
        this.direction = direction.Normalize();
        this.distance = distance;
        // Every loop's polygon is stored, but Contains and IntersectWithCurve read only the first,
        // so inner loops don't carve holes as they would in Revit.
        profiles = loops.Select(l => l.SelectMany(c => c.Tessellate().Skip(1)).Select(ToUV).ToList()).ToList();
        foreach (var loop in loops)
        {
            var curves = loop.ToList();
            var top = curves.Select(c => c.CreateTransformed(Transform.CreateTranslation(this.direction * distance))).ToList();
            Faces.Add(new PlanarFace(curves[0].GetEndPoint(0), curves[0].GetEndPoint(1) - curves[0].GetEndPoint(0), this.direction.Negate(), curves));
            Faces.Add(new PlanarFace(top[0].GetEndPoint(0), top[0].GetEndPoint(1) - top[0].GetEndPoint(0), this.direction, top));
            var up = this.direction * distance;
            var centre = curves.Select(x => x.GetEndPoint(0)).Aggregate(XYZ.Zero, (s, p) => s + p) / curves.Count;
            // Only straight profile edges get a side face here; Revit would also give arcs curved
            // side faces.
            foreach (var c in curves.OfType<Line>())
            {
                var a = c.GetEndPoint(0);
                var b = c.GetEndPoint(1);
                var normal = c.Direction.CrossProduct(this.direction);
                // Outward: away from the profile's centre.
                if (normal.DotProduct(a - centre) < 0) normal = normal.Negate();
                Faces.Add(new PlanarFace(a, c.Direction, normal,
                    [Line.CreateBound(a, b), Line.CreateBound(b, b + up), Line.CreateBound(b + up, a + up), Line.CreateBound(a + up, a)]));
            }
        }
        for (var i = 0; i < Faces.Count; i++) Faces[i].Id = i;
    }

    public FaceArray Faces { get; } = [];
    /// <summary>
    /// A shared edge appears once for each face that uses it, so counts are higher than in Revit,
    /// which lists each edge of a solid once.
    /// </summary>
    public EdgeArray Edges
    {
        get { var edges = new EdgeArray(); edges.AddRange(Faces.SelectMany(f => f.EdgeLoops.SelectMany(l => l))); return edges; }
    }

    private UV ToUV(XYZ p)
    {
        // Projects along the extrusion direction onto the profile plane.
        var d = p - plane.Origin;
        var t = d.DotProduct(plane.Normal) / direction.DotProduct(plane.Normal);
        var q = d - direction * t;
        return new UV(q.DotProduct(plane.XVec), q.DotProduct(plane.YVec));
    }

    private double Height(XYZ p) => (p - plane.Origin).DotProduct(plane.Normal) / direction.DotProduct(plane.Normal);

    public bool Contains(XYZ p)
    {
        var h = Height(p);
        return h >= -1e-9 && h <= distance + 1e-9 && Polygon.Contains(profiles[0], ToUV(p));
    }

    public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
    {
        var inside = options?.ResultType != SolidCurveIntersectionMode.CurveSegmentsOutside;
        // Revit trims a curve to the exact segments inside or outside the solid; this stub does so
        // only for lines.
        if (curve is not Line line)
        {
            // A curved segment is kept whole when any of its points is on the wanted side.
            return new SolidCurveIntersection(curve.Tessellate().Any(p => Contains(p) == inside) ? [curve] : []);
        }

        var a = line.GetEndPoint(0);
        var b = line.GetEndPoint(1);
        // Split points: where the line crosses the two caps and the side walls.
        var ts = new List<double> { 0, 1 };
        var ha = Height(a);
        var hb = Height(b);
        foreach (var h in new[] { 0.0, distance })
            if (Math.Abs(hb - ha) > 1e-12) ts.Add((h - ha) / (hb - ha));
        var ua = ToUV(a);
        var ub = ToUV(b);
        var poly = profiles[0];
        for (var i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            var den = (ub.U - ua.U) * (q.V - p.V) - (ub.V - ua.V) * (q.U - p.U);
            if (Math.Abs(den) < 1e-12) continue;
            ts.Add(((p.U - ua.U) * (q.V - p.V) - (p.V - ua.V) * (q.U - p.U)) / den);
        }
        var cuts = ts.Where(t => t >= 0 && t <= 1).OrderBy(t => t).ToList();
        var segments = new List<Curve>();
        XYZ segmentStart = null;
        XYZ segmentEnd = null;
        for (var i = 0; i + 1 < cuts.Count; i++)
        {
            if (cuts[i + 1] - cuts[i] < 1e-12) continue;
            var from = a + (b - a) * cuts[i];
            var to = a + (b - a) * cuts[i + 1];
            if (Contains((from + to) / 2) == inside)
            {
                segmentStart ??= from;
                segmentEnd = to;
            }
            else if (segmentStart is not null)
            {
                segments.Add(Line.CreateBound(segmentStart, segmentEnd));
                segmentStart = null;
            }
        }
        if (segmentStart is not null) segments.Add(Line.CreateBound(segmentStart, segmentEnd));
        return new SolidCurveIntersection(segments);
    }
}

public static class GeometryCreationUtilities
{
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
        new(profileLoops, extrusionDir, extrusionDist);
}

public class Options
{
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
    public View View { get; set; }
}

public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> objects;
    public GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }
    /// <summary>
    /// Returns this element unchanged and ignores the transform, unlike Revit, which gives a
    /// transformed copy.
    /// </summary>
    public GeometryElement GetTransformed(Transform transform) => this;
    public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class GeometryInstance : GeometryObject
{
    private readonly GeometryElement symbolGeometry;
    public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { this.symbolGeometry = symbolGeometry; Transform = transform; }
    public Transform Transform { get; }
    /// <summary>
    /// The symbol geometry comes back without Transform applied, whereas Revit gives it in model
    /// coordinates.
    /// </summary>
    public GeometryElement GetInstanceGeometry() => symbolGeometry;
}
