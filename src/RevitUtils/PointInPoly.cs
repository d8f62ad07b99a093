using System.Collections.Generic;

namespace DalriVio.RevitUtils;

using Autodesk.Revit.DB;

internal static class PointInPoly
{
    /// <summary>
    /// Winding-number test. Each edge adds the change in quadrant around the point, so a full turn
    /// sums to ±4. The polygon is treated as closed, and polygon[0] throws on an empty list.
    /// </summary>
    internal static bool PolygonContains(List<UV> polygon, UV point)
    {
        var end_quad = GetQuadrant(polygon[0], point);
        var w = 0;   // w is the number of times the polygon winds around the
                     // point. This is the final result, where w==0 means the
                     // point is not contained by the polygon.
        var v = polygon.Count;
        // loop through all vertices of P
        for (int i = 0; i < v; ++i)
        {
            // current point
            var vertex = polygon[i];
            // next point
            var next_vertex = polygon[i + 1 < v ? i + 1 : 0];
            // quadrant of the next vertex
            var next_quad = GetQuadrant(next_vertex, point);
            // delta between the quadrant numbers
            int delta = next_quad - end_quad;
            AdjustDelta(ref delta, vertex, next_vertex, point);
            w += delta;
            end_quad = next_quad;
        }
        // are we contained in more or less than 1 turn around us?
        return w == 4 || w == -4;
    }

    /// <summary>
    /// Quadrants run counter-clockwise from 0 (upper right). A vertex level with the point on
    /// either axis counts as the lower or left side.
    /// </summary>
    private static int GetQuadrant(UV vertex, UV p)
    {
        if (vertex.U > p.U)
            return vertex.V > p.V ? 0 : 3;
        return vertex.V > p.V ? 1 : 2;
    }

    private static void AdjustDelta(ref int delta, UV vertex, UV next_vertex, UV p)
    {
        switch (delta)
        {
            // A jump of three quadrants is really one step the other way, e.g. 0→3 is -1.
            case 3: delta = -1; break;
            case -3: delta = 1; break;
            default:
                switch (delta)
                {
                    // A jump across two quadrants is ambiguous; the side of the point where the
                    // edge crosses its V line gives the direction.
                    case -2: case 2:
                        // diagonal, compute line equation to determine winding
                        if (X_intercept(vertex, next_vertex, p.V) > p.U)
                            delta = -delta;
                        break;
                }
                break;
        }
    }

    private static double X_intercept(UV p, UV q, double y)
    {
        // U where line pq crosses height y. It is only reached on a diagonal jump, where p.V and
        // q.V lie on opposite sides of y, so the divisor is not zero.
        return q.U - ( (q.V - y) * ((p.U - q.U) / (p.V - q.V)));
    }
}
