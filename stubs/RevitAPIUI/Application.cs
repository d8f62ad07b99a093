// Stand-in for Revit's RevitAPIUI.dll (Autodesk.Revit.UI), written for DalriVio from its calls. Host-side
// members the example and the tests use: UIApplication(Document), UIDocument.ActiveView setter,
// UIApplication.PostedCommands, UIControlledApplication().
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

public class ElementSet : List<Element> { }

public class ExternalCommandData
{
    public UIApplication Application { get; set; }
    public View View => Application.ActiveUIDocument.ActiveView;
}

public enum PostableCommand { ViewProperties }

public class RevitCommandId
{
    private RevitCommandId(string name) { Name = name; }
    public string Name { get; }
    public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new("ID_" + command);
}

public class UIApplication
{
    public UIApplication(Document document) { ActiveUIDocument = new UIDocument(document); }
    public UIDocument ActiveUIDocument { get; }
    public Autodesk.Revit.ApplicationServices.Application Application => ActiveUIDocument.Document.Application;
    public List<RevitCommandId> PostedCommands { get; } = [];
    /// <summary>
    /// Revit runs a posted command only after the current API call returns; this stub just records
    /// it in PostedCommands.
    /// </summary>
    public void PostCommand(RevitCommandId commandId) => PostedCommands.Add(commandId);
    public List<RibbonPanel> GetRibbonPanels(string tabName) =>
        UIControlledApplication.panels.TryGetValue(tabName, out var list) ? list.ToList() : [];
}

public class UIView
{
    internal UIView(View view) { ViewId = view.Id; this.view = view; }
    private readonly View view;
    private XYZ corner1 = new(-10, -10, 0), corner2 = new(10, 10, 0);
    public ElementId ViewId { get; }
    public IList<XYZ> GetZoomCorners() => [corner1, corner2];
    public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { corner1 = viewCorner1; corner2 = viewCorner2; }
}

public class UIDocument
{
    private readonly Dictionary<ElementId, UIView> uiViews = new();
    public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
    public Document Document { get; }
    public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
    public Selection.Selection Selection { get; }
    /// <summary>
    /// Only the active view is listed here, whereas Revit lists every open view.
    /// </summary>
    public IList<UIView> GetOpenUIViews() =>
        ActiveView is null ? [] : [uiViews.TryGetValue(ActiveView.Id, out var v) ? v : uiViews[ActiveView.Id] = new UIView(ActiveView)];
    /// <summary>
    /// Empty here; Revit redraws the open views.
    /// </summary>
    public void UpdateAllOpenViews() { }
}
