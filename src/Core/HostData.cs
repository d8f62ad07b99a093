/*
 * Serializable link to a rebar host element. Only the numeric Id is written to XML; the live
 * Element and a label such as "Category - Family - Type - Id: 42" stay in memory.
 */
using Autodesk.Revit.DB;
using System.Xml.Serialization;


namespace DalriVio.Core
{
    [XmlType("Host")]
    public class HostData
    {
        public HostData() { }
        public HostData(Element host)
        {
            Element = host;
            Id = host.Id.Value;
            DisplayName = $"{host.Category.Name} - " +
                $"{(host is FamilyInstance fi ? $"{fi.Symbol.Family.Name} - {fi.Name}" : host.Name)} - Id: {Id}";
        }

        [XmlIgnore]
        public Element? Element;
        [XmlAttribute]
        public long Id; 
        [XmlIgnore]
        public string? DisplayName;
    }
}
