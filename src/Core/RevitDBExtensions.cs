/*
 * Small extension helpers for geometry code: an absolute-tolerance comparison of doubles, plus
 * conversion and equality between ElementId and its long Value.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace DalriVio.Core;

internal static class RevitDBExtensions {
    public static bool IsAlmostEqual(this double source, double value) {
        return Math.Abs(source - value) < 1e-9;
    }

    public static long ToLong(this ElementId id) {
        return id.Value;
    }

    public static bool AreEqual(this ElementId id, ElementId other) {
        return id.Value == other.Value;
    }

    public static ElementId ToElementId(this long value) {
        return new ElementId(value);
    }
}
