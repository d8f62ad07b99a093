using Autodesk.Revit.DB;

namespace DalriVio.Core;

/// <summary>
/// Intersection math for planes and lines; parallel or degenerate inputs return false rather than
/// throwing.
/// </summary>
internal static class IntersectionHelpers {
    /// <summary>
    /// Intersects two given planes, returning a line.
    /// Returns false if the two planes do not intersect.
    /// </summary>
    /// <param name="p0">First plane.</param>
    /// <param name="p1">Second plane.</param>
    /// <param name="result">Return value, line.</param>
    /// <returns>True if there is an intersection line, false if not.</returns>
    public static bool Intersect2Planes(Plane p0, Plane p1, out Line result) {
        // 1. find direction of line: N x Nr
        // 2. pick arbitrary point using one plane's normal and that normal crossed with the direction.
        // calculate it w/ the other plane (P = (P0 dot N0) * (N1 x Nr) + (P1 dot N1) * (Nr x N0)) / (|Nr|^2)
        XYZ lineDirection = p0.Normal.CrossProduct(p1.Normal);

        // The length is not normalised away: the point formula below divides by its square.
        double lineDirectionLength = lineDirection.GetLength();
        // If line direction is near zero, N x Nr = 0 which can only happen if the planes are parallel.
        if (lineDirectionLength.IsAlmostEqual(0)) {
            result = null;
            return false;
        }

        // Example: plane z=0 and plane x=1 give direction (0,-1,0) and the point (1,0,0).
        XYZ pointOnLine =
            (p0.Normal.DotProduct(p0.Origin) * p1.Normal.CrossProduct(lineDirection) +
             p1.Normal.DotProduct(p1.Origin) * lineDirection.CrossProduct(p0.Normal)) /
            (lineDirectionLength * lineDirectionLength);

        // The direction is not unit length; its magnitude is the sine of the angle between the
        // normals.
        result = Line.CreateUnbound(pointOnLine, lineDirection);
        return true;
    }

    /// <summary>
    /// Intersects three given planes, returning a point.
    /// Returns false if the three planes do not intersect.
    /// </summary>
    /// <param name="p0">First plane.</param>
    /// <param name="p1">Second plane.</param>
    /// <param name="p2">Third plane.</param>
    /// <param name="result">Return value, point.</param>
    /// <returns>True if there is an intersection, false if not.</returns>
    public static bool Intersect3Planes(Plane p0, Plane p1, Plane p2, out XYZ result) {
        // Triple product of the three normals; zero means two planes are parallel or all three
        // share a line direction, so there is no single point.
        double p0DotP1xP2 = p0.Normal.CrossProduct(p1.Normal).DotProduct(p2.Normal);
        if (p0DotP1xP2.IsAlmostEqual(0)) {
            result = null;
            return false;
        }

        // Cramer-style solution. Example: planes x=1, y=2 and z=3 with unit normals give (1,2,3).
        result = (p0.Normal.DotProduct(p0.Origin) * p1.Normal.CrossProduct(p2.Normal) +
                  p1.Normal.DotProduct(p1.Origin) * p2.Normal.CrossProduct(p0.Normal) +
                  p2.Normal.DotProduct(p2.Origin) * p0.Normal.CrossProduct(p1.Normal)) / p0DotP1xP2;
        return true;
    }

    /// <summary>
    /// Intersect a plane with a line.
    /// https://math.stackexchange.com/questions/380377/what-exactly-in-a-line-parameter-t-in-plane-line-intersection
    /// Returns false if the plane and line are parallel.
    /// </summary>
    /// <param name="plane">The plane to intersect.</param>
    /// <param name="line">The line to intersect.</param>
    /// <param name="lineParam">Value of the line-parameter at which the intersection occurs.</param>
    /// <returns>True if the line intersects the plane. Returns false if line and plane are parallel.</returns>
    public static bool IntersectLineWithPlane(Plane plane, Line line, out double lineParam) {
        // Calculate the dot product of the normal direction and the line direction, normalized.
        // If the value is zero within computational differentiation, the two are perpendicular.
        double npDir = line.Direction.DotProduct(plane.Normal);
        // A line direction perpendicular to the normal means the line is parallel to the plane, or
        // lies in it.
        if (npDir.IsAlmostEqual(0)) {
            // Zero set to out variable as per tryparse-approach more consistent with rest of module.
            lineParam = 0;
            return false;
        }

        // P = A + DoL * t     [2]  DoL is short for direction of line and is a unit vector.
        // (P−P0) ⋅ n = 0      [3]
        // Substitute [2] into [3]
        // ((A + DoL * t) - P0) . n = 0
        // A . n + DoL . n * t = P0 . n
        // DoL . n*t = (P0-A) . n
        lineParam = (plane.Origin - line.Origin).DotProduct(plane.Normal) / npDir;
        // lineParam is the distance along the line from its origin only when line.Direction is a
        // unit vector.
        return true;
    }
}
