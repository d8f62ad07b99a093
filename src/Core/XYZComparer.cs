using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace DalriVio.Core;

/// <summary>
/// This comparer helps to considered 2 equal points even if they have different memory addresses.
/// </summary>
public class XYZComparer : IEqualityComparer<XYZ>
{
    public bool Equals(XYZ x, XYZ y)
    {
        // Uses tolerance-based equality, so two points can be equal here while their hash codes
        // differ, and hash-based collections can then treat them as distinct.
        return x.IsAlmostEqualTo(y);
    }

    public int GetHashCode(XYZ obj)
    {
        return obj.GetHashCode();
    }
}
