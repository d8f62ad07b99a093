// Stand-in for Revit's RevitAPI.dll: FilteredElementCollector and the filters DalriVio uses, over the
// in-memory document.
namespace Autodesk.Revit.DB;

public abstract class ElementFilter
{
    public abstract bool PassesFilter(Element element);
}

public class ElementCategoryFilter(BuiltInCategory category) : ElementFilter
{
    public override bool PassesFilter(Element element) => element.Category?.BuiltInCategory == category;
}

public class VisibleInViewFilter(Document document, ElementId viewId) : ElementFilter
{
    public override bool PassesFilter(Element element) => (document.GetElement(viewId) as View)?.Shows(element) == true;
}

public class LogicalOrFilter(IList<ElementFilter> filters) : ElementFilter
{
    public override bool PassesFilter(Element element) => filters.Any(f => f.PassesFilter(element));
}

public class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document document;
    private IEnumerable<Element> elements;

    public FilteredElementCollector(Document document)
    {
        this.document = document;
        // With no filter applied, iterating here yields every element of the document, whereas
        // Revit's collector throws when elements are extracted before any filter has been applied.
        elements = document.Elements;
    }

    public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
    {
        if (elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The input element id set is empty.");
        this.document = document;
        var ids = elementIds.ToList();
        elements = document.Elements.Where(e => ids.Contains(e.Id));
    }

    /// <summary>The model elements not hidden in the view, and the view's own annotations.</summary>
    public FilteredElementCollector(Document document, ElementId viewId)
    {
        this.document = document;
        var view = (View)document.GetElement(viewId);
        elements = document.Elements.Where(view.Shows);
    }

    private FilteredElementCollector Where(Func<Element, bool> predicate)
    {
        var current = elements.ToList();
        elements = current.Where(predicate);
        return this;
    }

    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
    public FilteredElementCollector Excluding(ICollection<ElementId> ids)
    {
        if (ids.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The input element id set is empty.");
        var excluded = ids.ToList();
        return Where(e => !excluded.Contains(e.Id));
    }
    public IList<Element> ToElements() => elements.ToList();
    public ICollection<ElementId> ToElementIds() => elements.Select(e => e.Id).ToList();
    public int GetElementCount() => elements.Count();
    public IEnumerator<Element> GetEnumerator() => elements.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
