using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DalriVio.Core;

/// <summary>
/// An algorithm to determine if a Point is within a Polygon or not.
/// </summary>
internal static class PointInPoly {
    /// <summary>
    /// Winding-number test by quadrant counting. The polygon must have at least one vertex, and it
    /// is closed implicitly from its last vertex back to the first. Points on an edge can go either
    /// way.
    /// </summary>
    internal static bool PolygonContains(List<UV> polygon, UV point) {
        // Initialize total area covered of the quadrants, this gets modified in the loop.
        int totalAreaCoveredByPointQuadrants = 0;
        // Initialize the quadrant, we'll need to compare with the next vertex, so initialize with first vertex.
        int quadrant = GetQuadrant(polygon[0], point);

        var count = polygon.Count;
        for (int i = 0; i < polygon.Count; i++) {
            // Cache list index and next vertex, to avoid list accesses.
            var vertex = polygon[i];
            // Wraps to vertex 0 so the closing edge is counted.
            var nextVertex = polygon[(i + 1 < count) ? (i + 1) : 0];
            var nextQuadrant = GetQuadrant(nextVertex, point);

            int delta = (nextQuadrant - quadrant);
            AdjustDelta(ref delta, vertex, nextVertex, point);

            totalAreaCoveredByPointQuadrants += delta;
            quadrant = nextQuadrant;
        }

        // If our total area is a full revolution, return true.
        return (totalAreaCoveredByPointQuadrants == 4) || (totalAreaCoveredByPointQuadrants == -4);
    }

    /// <summary>
    /// Gets the quadrant for a given pair of vertices.
    /// Returns an integer from 0 to 3, representing Quadrants 1 to 4, respectively.
    /// </summary>
    /// <param name="vertex">The vertex to define the quadrant of.</param>
    /// <param name="p">This vertex determines the center of the quadrant coordinate system.</param>
    private static int GetQuadrant(UV vertex, UV p) {
        if (vertex.U > p.U) {
            // A vertex with an equal U or V goes to the lower or left quadrant, so points on the
            // axes are never left unclassified.
            return (vertex.V > p.V) ? 0 : 3;
        }

        return (vertex.V > p.V) ? 1 : 2;
    }

    /// <summary>
    /// Modifies the delta value according to whether the polygon has crossed the quadrant boundary.
    /// </summary>
    /// <param name="delta">The incremental change in the total area, parameter will be modified.</param>
    /// <param name="vertex">The current vertex of the polygon edge.</param>
    /// <param name="next_vertex">The next vertex of the polygon edge.</param>
    /// <param name="p">The point to test, center of the quadrant coordinate system.</param>
    private static void AdjustDelta(ref int delta, UV vertex, UV next_vertex, UV p) {
        switch (delta) {
            // A step of three quadrants forward is one quadrant backward.
            case 3:
                delta = -1;
                break;

            // A step of three quadrants backward is one quadrant forward.
            case -3:
                delta = 1;
                break;

            // The edge jumps over a quadrant; the side on which it passes the point decides the direction.
            // If the edge crosses the horizontal line through p to the right of p, the direction is reversed.
            case -2:
            case 2:
                // The edge jumps two quadrants, so it spans the point's V, its V values differ,
                // and X_intercept cannot divide by zero.
                if (X_intercept(vertex, next_vertex, p.V) > p.U)
                    delta = -delta;
                break;
        }
    }

    /// <summary>
    /// Calculates the X intercept for a given vertex pair and Y value.
    /// </summary>
    /// <param name="p">The first vertex to get X intercept of.</param>
    /// <param name="q">The second vertex to get X intercept of.</param>
    /// <param name="y">The Y value to calculate the X value to.</param>
    /// <returns>The X coordinate such that p, q, (x, y) are colinear.</returns>
    private static double X_intercept(UV p, UV q, double y) {
        // Example: p=(0,0), q=(2,2) and y=1 give m=1 and return 2-(2-1)*1=1.
        var m = (p.U - q.U) / (p.V - q.V);
        return q.U - ((q.V - y) * m);
    }
}
