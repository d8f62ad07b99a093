using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace DalriVio.RevitUtils
{
    // Define a custom IEqualityComparer<T>
    public class XYZComparer : IEqualityComparer<XYZ>
    {
        // Implement the Equals method to compare elements for equality
        public bool Equals(XYZ x, XYZ y)
        {
            // Equality is tolerance-based.
            return x.IsAlmostEqualTo(y);
        }

        // Every point shares one hash code, so nearly equal points meet in Equals.
        public int GetHashCode(XYZ obj)
        {
            return 0;
        }
    }
}
