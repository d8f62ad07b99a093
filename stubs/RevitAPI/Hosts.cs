// Stand-in for Revit's RevitAPI.dll: walls, family instances (beams) and their joins, written for DalriVio from
// its calls. Host side: LocationCurve.JoinedAtEnd, Wall.JoinAllowedAtEnd, FamilyInstance.JoinAllowedAtEnd and
// JoinGeometryUtils.JoinGeometry.
namespace Autodesk.Revit.DB
{
    public class ElementArray : List<Element>
    {
        public int Size => Count;
        public bool IsEmpty => Count == 0;
    }

    public class LocationCurve : Location
    {
        public Curve Curve { get; set; }
        public ElementArray[] JoinedAtEnd { get; } = [[], []];
        public ElementArray get_ElementsAtJoin(int end) => JoinedAtEnd[end];
    }

    public class Family : Element { }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
    }

    public class FamilyInstance : Element
    {
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public FamilySymbol Symbol => Document.GetElement(TypeId) as FamilySymbol;
        public Autodesk.Revit.DB.Structure.StructuralMaterialType StructuralMaterialType { get; set; }
        public bool[] JoinAllowedAtEnd { get; } = [true, true];
        public Transform Transform { get; set; } = Transform.Identity;
        /// <summary>
        /// Always false, even after the geometry changes.
        /// </summary>
        public bool HasModifiedGeometry() => false;
        public GeometryElement GetOriginalGeometry(Options options) => get_Geometry(options);
        public Transform GetTransform() => Transform;
    }

    public class Wall : Element
    {
        public Wall() { Category = Category.Of(BuiltInCategory.OST_Walls); }
        public bool[] JoinAllowedAtEnd { get; } = [true, true];
    }

    public static class WallUtils
    {
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => wall.JoinAllowedAtEnd[end];
    }

    public static class JoinGeometryUtils
    {
        /// <summary>
        /// Joins live in one static list shared by all documents, duplicates included, while Revit
        /// keeps them per document and rejects joining elements that are already joined.
        /// </summary>
        private static readonly List<(ElementId, ElementId)> joins = [];
        /// <summary>Host side: joins the geometry of two elements.</summary>
        public static void JoinGeometry(Document document, Element first, Element second) => joins.Add((first.Id, second.Id));
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            joins.Where(j => j.Item1 == element.Id || j.Item2 == element.Id).Select(j => j.Item1 == element.Id ? j.Item2 : j.Item1)
                .Where(id => document.GetElement(id) is not null).ToList();
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralMaterialType { Undefined, Steel, Concrete, Wood, Other, PrecastConcrete, Aluminum }

    public static class StructuralFramingUtils
    {
        public static bool IsJoinAllowedAtEnd(FamilyInstance familyInstance, int end) => familyInstance.JoinAllowedAtEnd[end];
    }

    public class WallFoundation : Element
    {
        public WallFoundation() { Category = Category.Of(BuiltInCategory.OST_StructuralFoundation); }
        public ElementId WallId { get; set; }
    }
}
