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
        // Uses tolerance-based equality.
        return x.IsAlmostEqualTo(y);
    }

    // Every point shares one hash code, so nearly equal points meet in Equals.
    public int GetHashCode(XYZ obj)
    {
        return 0;
    }
}
