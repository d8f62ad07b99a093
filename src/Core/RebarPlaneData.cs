/*
 * Holds a Revit plane that is kept out of XML serialization.
 */
using Autodesk.Revit.DB;
using System.Xml.Serialization;

namespace DalriVio.Core
{
    public class RebarPlaneData
    {
        public RebarPlaneData() { }
        
        [XmlIgnore]
        public Plane? Plane;
    }
}
