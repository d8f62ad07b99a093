// Stand-in for Revit's RevitAPIUI.dll (Autodesk.Revit.UI.Selection). PickObject and PickObjects take the next
// scripted pick (Selection.Picks, host side) and ask the selection filter as Revit does; an empty queue acts
// as Esc and throws OperationCanceledException.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

public interface ISelectionFilter
{
    bool AllowElement(Element elem);
    bool AllowReference(Reference reference, XYZ position);
}

public class Selection
{
    private readonly Document document;
    private List<ElementId> selected = [];
    internal Selection(Document document) { this.document = document; }

    /// <summary>Host side: what the user picks next; each entry is one pick operation.</summary>
    public Queue<IList<Reference>> Picks { get; } = new();

    public ICollection<ElementId> GetElementIds() => selected.ToList();
    public void SetElementIds(ICollection<ElementId> elementIds) => selected = elementIds.ToList();

    private IList<Reference> NextPick(ObjectType objectType, ISelectionFilter filter)
    {
        if (Picks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException();
        return Picks.Dequeue().Where(r =>
        {
            var element = document.GetElement(r);
            if (element is null || filter?.AllowElement(element) == false) return false;
            return objectType == ObjectType.Element || filter is null || filter.AllowReference(r, r.GlobalPoint);
        }).ToList();
    }

    public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
    {
        while (true)
        {
            // A refused pick is not taken; the user picks again.
            var pick = NextPick(objectType, selectionFilter);
            if (pick.Count > 0) return pick[0];
        }
    }

    public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
        NextPick(objectType, selectionFilter);
}
