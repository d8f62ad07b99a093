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
            // Equality is tolerance-based, while the hash is not, so two nearly equal points can
            // hash differently and fail to match in a hash set.
            return x.IsAlmostEqualTo(y);
        }

        // Implement the GetHashCode method to generate hash codes for elements
        public int GetHashCode(XYZ obj)
        {
            return obj.GetHashCode();
        }
    }
}
