// Stand-in for Revit's RevitAPI.dll (Autodesk.Revit.DB model), written for DalriVio from its calls.
// The document keeps its elements in memory by ElementId and UniqueId. Host-side members that the example
// and the tests use to play Revit's part: Document(pathName), Document.Add, Element.SetParameter,
// Element.BoundingBox, Element.Geometry, Category.Of.
namespace Autodesk.Revit.DB;

public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
    public ElementId(long value) { Value = value; }
    public ElementId(BuiltInCategory category) { Value = (long)category; }
    public long Value { get; }
    public static ElementId InvalidElementId { get; } = new(-1);
    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId other) => Value.CompareTo(other.Value);
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    public override string ToString() => Value.ToString();
}

public class Category
{
    /// <summary>
    /// Name is the enum name without its OST_ prefix, such as StructuralFraming, while Revit gives
    /// the category's display name.
    /// </summary>
    private Category(BuiltInCategory category) { Id = new ElementId(category); BuiltInCategory = category; Name = category.ToString().Replace("OST_", ""); }
    private static readonly Dictionary<BuiltInCategory, Category> categories = new();
    public ElementId Id { get; }
    public string Name { get; }
    public BuiltInCategory BuiltInCategory { get; }
    public static Category Of(BuiltInCategory category) =>
        categories.TryGetValue(category, out var c) ? c : categories[category] = new Category(category);
    /// <summary>
    /// The document is ignored and a category is always returned, whereas in Revit the result
    /// depends on the document and can be null.
    /// </summary>
    public static Category GetCategory(Document document, BuiltInCategory category) => Of(category);
}

public class Parameter
{
    private object value;
    internal Parameter(object value) { this.value = value; }
    public string AsString() => value as string;
    public string AsValueString() => value switch { double d => d.ToString(CultureInfo.InvariantCulture), null => null, _ => value.ToString() };
    public int AsInteger() => value is int i ? i : 0;
    public double AsDouble() => value is double d ? d : 0;
    /// <summary>
    /// Each Set stores any value and returns true, changing the stored type if needed, whereas
    /// Revit's Set checks the parameter's storage type and read-only state.
    /// </summary>
    public bool Set(string v) { value = v; return true; }
    public bool Set(int v) { value = v; return true; }
    public bool Set(double v) { value = v; return true; }
}

public class Element
{
    private readonly Dictionary<BuiltInParameter, Parameter> parameters = new();
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public string UniqueId { get; internal set; }
    public Document Document { get; internal set; }
    public Category Category { get; set; }
    public virtual string Name { get; set; } = string.Empty;
    public bool IsValidObject => Document is not null && Document.GetElement(Id) == this;
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
    public Location Location { get; set; }
    /// <summary>Host side: the element's extents in model coordinates.</summary>
    public BoundingBoxXYZ BoundingBox { get; set; }
    /// <summary>Host side: the geometry the element shows.</summary>
    public List<GeometryObject> Geometry { get; } = [];

    public ElementId GetTypeId() => TypeId;
    /// <summary>
    /// A parameter the element lacks is created empty and kept, where Revit returns null.
    /// </summary>
    public Parameter get_Parameter(BuiltInParameter parameter) =>
        parameters.TryGetValue(parameter, out var p) ? p : parameters[parameter] = new Parameter(null);
    public void SetParameter(BuiltInParameter parameter, object value) => parameters[parameter] = new Parameter(value);
    /// <summary>
    /// The view is ignored, so every view gets the same box.
    /// </summary>
    public virtual BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox is null ? null : new BoundingBoxXYZ { Min = BoundingBox.Min, Max = BoundingBox.Max };
    /// <summary>
    /// The options are ignored.
    /// </summary>
    public virtual GeometryElement get_Geometry(Options options) => new(Geometry);
    public virtual GeometryObject GetGeometryObjectFromReference(Reference reference)
    {
        var geometry = get_Geometry(new Options { ComputeReferences = true });
        return geometry.FirstOrDefault(x => x.Id == reference.GeometryIndex)
               ?? geometry.OfType<Solid>().SelectMany(s => s.Faces).FirstOrDefault(f => f.Id == reference.GeometryIndex);
    }
    public ICollection<ElementId> GetDependentElements(ElementFilter filter) =>
        Document.Elements.Where(e => (e is FamilyInstance f && f.HostId == Id || e is Autodesk.Revit.DB.Structure.WallFoundation w && w.WallId == Id)
                                     && (filter?.PassesFilter(e) ?? true)).Select(e => e.Id).ToList();
}

public class ElementType : Element { }

public class Location
{
    public XYZ Point { get; set; } = XYZ.Zero;
    public bool Move(XYZ translation) { Point += translation; return true; }
}

public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE, REFERENCE_TYPE_FOREIGN, REFERENCE_TYPE_INSTANCE, REFERENCE_TYPE_CUT_EDGE, REFERENCE_TYPE_MESH }

public class Reference
{
    public Reference(Element element) { ElementId = element.Id; ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_NONE; }
    public Reference(Element element, int geometryIndex, ElementReferenceType type) { ElementId = element.Id; GeometryIndex = geometryIndex; ElementReferenceType = type; }
    public ElementId ElementId { get; }
    /// <summary>
    /// Always invalid, since this stub makes no references into linked models.
    /// </summary>
    public ElementId LinkedElementId => ElementId.InvalidElementId;
    public int GeometryIndex { get; } = -1;
    public ElementReferenceType ElementReferenceType { get; }
    public XYZ GlobalPoint { get; set; }
    public UV UVPoint { get; set; }
    public string ConvertToStableRepresentation(Document document) =>
        ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_NONE
            ? document.GetElement(ElementId).UniqueId
            : $"{document.GetElement(ElementId).UniqueId}:{GeometryIndex}:{ElementReferenceType.ToString().Replace("REFERENCE_TYPE_", "")}";
    public static Reference ParseFromStableRepresentation(Document document, string representation)
    {
        var tokens = representation.Split(':');
        var element = document.GetElement(tokens[0]);
        return tokens.Length < 3
            ? new Reference(element)
            : new Reference(element, int.Parse(tokens[^2]), Enum.Parse<ElementReferenceType>("REFERENCE_TYPE_" + tokens[^1]));
    }
    public bool EqualTo(Reference other) =>
        other is not null && other.ElementId == ElementId && other.GeometryIndex == GeometryIndex && other.ElementReferenceType == ElementReferenceType;
}

public class Units
{
    /// <summary>
    /// The spec is ignored and default format options come back for every spec.
    /// </summary>
    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => new();
}

public class ForgeTypeId
{
    public ForgeTypeId(string typeId) { TypeId = typeId; }
    public string TypeId { get; }
}

public class Document
{
    private long nextId = 1000;
    private readonly Dictionary<ElementId, Element> elements = new();
    private readonly Dictionary<string, Element> byUniqueId = new();
    internal readonly List<Action> undoLog = [];

    public Document(string pathName = "") { PathName = pathName; }
    public string PathName { get; }
    public Autodesk.Revit.ApplicationServices.Application Application { get; } = new();
    public View ActiveView { get; set; }
    public Units GetUnits() => new();
    public IEnumerable<Element> Elements => elements.Values;

    /// <summary>Host side: adds an element and gives it its ids.</summary>
    public T Add<T>(T element) where T : Element
    {
        element.Id = new ElementId(nextId++);
        element.UniqueId = Guid.NewGuid().ToString() + "-" + element.Id.Value.ToString("x8");
        element.Document = this;
        elements[element.Id] = element;
        byUniqueId[element.UniqueId] = element;
        undoLog.Add(() => Remove(element));
        return element;
    }

    private void Remove(Element element)
    {
        elements.Remove(element.Id);
        byUniqueId.Remove(element.UniqueId);
    }

    public Element GetElement(ElementId id) => id is not null && elements.TryGetValue(id, out var e) ? e : null;
    public Element GetElement(string uniqueId) => uniqueId is not null && byUniqueId.TryGetValue(uniqueId, out var e) ? e : null;
    public Element GetElement(Reference reference) => GetElement(reference.ElementId);

    /// <summary>
    /// Deletes only this one element, needs no started transaction and gives an empty list for an
    /// unknown id; Revit requires an open transaction and also deletes dependent elements.
    /// </summary>
    public ICollection<ElementId> Delete(ElementId id)
    {
        var element = GetElement(id);
        if (element is null) return new List<ElementId>();
        Remove(element);
        undoLog.Add(() => { elements[element.Id] = element; byUniqueId[element.UniqueId] = element; });
        return new List<ElementId> { id };
    }

    internal void Undo(int mark)
    {
        for (var i = undoLog.Count - 1; i >= mark; i--) undoLog[i]();
        undoLog.RemoveRange(mark, undoLog.Count - mark);
    }
}

public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

/// <summary>A transaction records its start in the document's undo log; rolling back undoes what was done since.</summary>
public abstract class TransactionBase : IDisposable
{
    protected readonly Document document;
    private int mark;
    protected TransactionBase(Document document, string name = null) { this.document = document; Name = name; }
    public string Name { get; private set; }
    public string GetName() => Name;
    public TransactionStatus GetStatus() => status;
    private TransactionStatus status = TransactionStatus.Uninitialized;
    public TransactionStatus Start(string name)
    {
        Name = name;
        return Start();
    }
    public TransactionStatus Start()
    {
        if (status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
        mark = document.undoLog.Count;
        return status = TransactionStatus.Started;
    }
    public TransactionStatus Commit() => status = status == TransactionStatus.Started ? TransactionStatus.Committed : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
    public TransactionStatus RollBack()
    {
        if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        document.Undo(mark);
        return status = TransactionStatus.RolledBack;
    }
    public bool HasStarted() => status != TransactionStatus.Uninitialized;
    public bool HasEnded() => status is TransactionStatus.Committed or TransactionStatus.RolledBack;
    public void Dispose()
    {
        if (status == TransactionStatus.Started) RollBack();
    }
}

public class Transaction : TransactionBase
{
    public Transaction(Document document) : base(document) { }
    public Transaction(Document document, string name) : base(document, name) { }
}

/// <summary>
/// Starting this needs no open transaction, unlike Revit's sub-transaction; no transaction kind
/// here checks what else is open.
/// </summary>
public class SubTransaction : TransactionBase
{
    public SubTransaction(Document document) : base(document) { }
}

public class TransactionGroup : TransactionBase
{
    public TransactionGroup(Document document) : base(document) { }
    public TransactionGroup(Document document, string name) : base(document, name) { }
    public TransactionStatus Assimilate() => Commit();
}
