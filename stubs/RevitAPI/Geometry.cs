// Stand-in for Revit's RevitAPI.dll (Autodesk.Revit.DB geometry), written for DalriVio from its calls:
// value types that do the real vector math, planes, lines, arcs, curve loops, transforms and bounding boxes.
namespace Autodesk.Revit.DB;

public class XYZ
{
    public XYZ() { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator -(XYZ a) => a.Negate();
    public static XYZ operator *(XYZ a, double d) => a.Multiply(d);
    public static XYZ operator *(double d, XYZ a) => a.Multiply(d);
    public static XYZ operator /(XYZ a, double d) => a.Divide(d);
    public XYZ Multiply(double d) => new(X * d, Y * d, Z * d);
    public XYZ Divide(double d) => new(X / d, Y / d, Z / d);
    public XYZ Negate() => new(-X, -Y, -Z);
    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public double DistanceTo(XYZ o) => (this - o).GetLength();
    public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : Divide(l); }
    public bool IsZeroLength() => GetLength() < 1e-9;
    public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
    public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;
    public double AngleTo(XYZ o)
    {
        var c = DotProduct(o) / (GetLength() * o.GetLength());
        return Math.Acos(Math.Clamp(c, -1, 1));
    }
    /// <summary>Angle from this vector to the other, counter-clockwise about the normal, in [0, 2π).</summary>
    public double AngleOnPlaneTo(XYZ right, XYZ normal)
    {
        var n = normal.Normalize();
        var a = this - n * DotProduct(n);
        var b = right - n * right.DotProduct(n);
        var angle = Math.Atan2(a.CrossProduct(b).DotProduct(n), a.DotProduct(b));
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }
    public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
}

public class UV
{
    public UV() { }
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
}

public class Transform
{
    public Transform(Transform source)
    {
        Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
    }
    private Transform() { }
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public static Transform Identity => new();
    public static Transform CreateTranslation(XYZ vector) => new() { Origin = vector };
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    /// <summary>The inverse of an orthonormal transform.</summary>
    public Transform Inverse
    {
        get
        {
            var x = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
            var y = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
            var z = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
            var inverse = new Transform { BasisX = x, BasisY = y, BasisZ = z };
            inverse.Origin = inverse.OfVector(Origin).Negate();
            return inverse;
        }
    }
}

public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
    public bool Enabled { get; set; } = true;
}

public class BoundingBoxUV
{
    public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
    public UV Min { get; }
    public UV Max { get; }
}

public abstract class GeometryObject
{
    public int Id { get; internal set; } = -1;
    public Reference Reference { get; internal set; }
}

public abstract class Surface : GeometryObject
{
    public abstract void Project(XYZ point, out UV uv, out double distance);
}

public class Plane : Surface
{
    private Plane(XYZ normal, XYZ origin, XYZ xVec)
    {
        Normal = normal.Normalize();
        Origin = origin;
        XVec = xVec.Normalize();
        YVec = Normal.CrossProduct(XVec);
    }
    public XYZ Normal { get; }
    public XYZ Origin { get; }
    public XYZ XVec { get; }
    public XYZ YVec { get; }
    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
    {
        var n = normal.Normalize();
        var x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n) : XYZ.BasisX.CrossProduct(n).CrossProduct(n).Negate();
        return new Plane(n, origin, x);
    }
    public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) => new(basisX.CrossProduct(basisY), origin, basisX);
    public override void Project(XYZ point, out UV uv, out double distance)
    {
        var d = point - Origin;
        uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
        distance = Math.Abs(d.DotProduct(Normal));
    }
}

public abstract class Curve : GeometryObject
{
    public abstract XYZ GetEndPoint(int index);
    public abstract double Length { get; }
    public bool IsBound { get; protected set; } = true;
    public abstract XYZ Evaluate(double parameter, bool normalized);
    public abstract Curve CreateTransformed(Transform transform);
    public abstract IList<XYZ> Tessellate();
    /// <summary>
    /// Returns the same curve, so arcs are not reversed here, unlike Revit, where each curve type
    /// reverses.
    /// </summary>
    public virtual Curve CreateReversed() => this;
    public double ApproximateLength => Length;
    /// <summary>The point at the parameter as origin, the tangent as BasisX and the curvature direction as BasisY.</summary>
    public Transform ComputeDerivatives(double parameter, bool normalized)
    {
        // The derivatives are finite-difference estimates, not Revit's exact values.
        const double h = 1e-6;
        var p = Evaluate(parameter, normalized);
        var step = normalized ? h : h * Length;
        var after = Evaluate(parameter + step, normalized);
        var before = Evaluate(parameter - step, normalized);
        var tangent = (after - before) / (2 * step);
        var second = (after - p * 2 + before) / (step * step);
        return new Transform(Transform.Identity) { Origin = p, BasisX = tangent, BasisY = second, BasisZ = tangent.CrossProduct(second) };
    }
    /// <summary>The nearest point of the curve, found on its tessellation.</summary>
    public virtual IntersectionResult Project(XYZ point)
    {
        // Picks the nearest tessellation point and gives its index fraction as Parameter, so an
        // arc projects to one of its 17 sample points rather than to Revit's exact nearest point.
        var points = Tessellate();
        var best = points.Select((p, i) => (p, i)).MinBy(x => x.p.DistanceTo(point));
        return new IntersectionResult { XYZPoint = best.p, Distance = best.p.DistanceTo(point), Parameter = best.i / (double)(points.Count - 1) };
    }
}

public class Line : Curve
{
    private readonly XYZ start, end;
    private Line(XYZ start, XYZ end, bool bound) { this.start = start; this.end = end; IsBound = bound; }
    public static Line CreateBound(XYZ start, XYZ end) => new(start, end, true);
    public static Line CreateUnbound(XYZ origin, XYZ direction) => new(origin, origin + direction.Normalize(), false);
    public XYZ Origin => start;
    public XYZ Direction => (end - start).Normalize();
    public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
    public override double Length => IsBound ? start.DistanceTo(end) : double.PositiveInfinity;
    public override XYZ Evaluate(double parameter, bool normalized) =>
        start + Direction * (normalized ? parameter * start.DistanceTo(end) : parameter);
    public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(start), transform.OfPoint(end), IsBound);
    public override IList<XYZ> Tessellate() => [start, end];
    public override Curve CreateReversed() => new Line(end, start, IsBound);
    public override IntersectionResult Project(XYZ point)
    {
        var t = (point - start).DotProduct(Direction);
        if (IsBound) t = Math.Clamp(t, 0, start.DistanceTo(end));
        var p = start + Direction * t;
        return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = p.DistanceTo(point) };
    }
}

public class Arc : Curve
{
    private readonly double startAngle, endAngle;
    private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
    {
        Center = center; Radius = radius; this.startAngle = startAngle; this.endAngle = endAngle;
        XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize();
    }
    /// <summary>
    /// Radius and angles are not checked, whereas Revit rejects an arc with a radius that is too
    /// small.
    /// </summary>
    public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
        new(center, radius, startAngle, endAngle, xAxis, yAxis);
    public XYZ Center { get; }
    public double Radius { get; }
    public XYZ XDirection { get; }
    public XYZ YDirection { get; }
    public XYZ Normal => XDirection.CrossProduct(YDirection);
    private XYZ At(double angle) => Center + XDirection * (Radius * Math.Cos(angle)) + YDirection * (Radius * Math.Sin(angle));
    public override XYZ GetEndPoint(int index) => At(index == 0 ? startAngle : endAngle);
    public override double Length => Radius * (endAngle - startAngle);
    public override XYZ Evaluate(double parameter, bool normalized) =>
        At(normalized ? startAngle + parameter * (endAngle - startAngle) : parameter / Radius);
    /// <summary>
    /// The radius is kept as is, so a transform that scales does not scale the arc.
    /// </summary>
    public override Curve CreateTransformed(Transform transform) =>
        new Arc(transform.OfPoint(Center), Radius, startAngle, endAngle, transform.OfVector(XDirection), transform.OfVector(YDirection));
    /// <summary>
    /// Always 17 evenly spaced points, whatever the arc's size, while Revit adapts its
    /// tessellation.
    /// </summary>
    public override IList<XYZ> Tessellate() => Enumerable.Range(0, 17).Select(i => Evaluate(i / 16.0, true)).ToList();
}

public class CurveLoop : IEnumerable<Curve>
{
    private readonly List<Curve> curves = [];
    /// <summary>
    /// Curves are added without Revit's check that each one starts where the previous one ends.
    /// </summary>
    public void Append(Curve curve) => curves.Add(curve);
    public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    public void Transform(Transform transform)
    {
        for (var i = 0; i < curves.Count; i++) curves[i] = curves[i].CreateTransformed(transform);
    }
    /// <summary>The plane through the loop's points, found from its first non-collinear points.</summary>
    public Plane GetPlane()
    {
        // Gives null when all points are collinear and never checks that the other points lie in
        // the plane, where Revit throws for a loop that is not planar.
        var points = curves.SelectMany(c => c.Tessellate()).ToList();
        var origin = points[0];
        for (var i = 1; i < points.Count; i++)
        for (var j = i + 1; j < points.Count; j++)
        {
            var normal = (points[i] - origin).CrossProduct(points[j] - origin);
            if (!normal.IsZeroLength()) return Plane.CreateByNormalAndOrigin(normal, origin);
        }
        return null;
    }
    public static CurveLoop CreateViaCopy(CurveLoop loop)
    {
        var copy = new CurveLoop();
        foreach (var c in loop) copy.Append(c);
        return copy;
    }
}
