using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace DalriVio.RevitUtils
{
    // Define a custom IEqualityComparer<T>
    public class ElementIdComparer : IEqualityComparer<ElementId>
    {
        // Implement the Equals method to compare elements for equality
        public bool Equals(ElementId x, ElementId y)
        {
            // Compares by id value.
            return x.Value == y.Value;
        }

        // Implement the GetHashCode method to generate hash codes for elements
        public int GetHashCode(ElementId obj)
        {
            // Hashes with ElementId's own hash, which must agree with value equality for use in
            // hash sets.
            return obj.GetHashCode();
        }
    }
}
