/*
 * Equality comparer for Revit element ids: two ids are equal when their Value numbers match, and
 * the static AreEqual runs the same test.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace DalriVio.Core;

public class ElementIdComparer : IEqualityComparer<ElementId>
{
    public bool Equals(ElementId x, ElementId y)
    {
        return x.Value == y.Value;
    }

    public static bool AreEqual(ElementId x, ElementId y)
    {
        return x.Value == y.Value;
    }

    public int GetHashCode(ElementId obj)
    {
        return obj.GetHashCode();
    }
}
