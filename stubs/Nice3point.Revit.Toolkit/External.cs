// Stand-in for Nice3point.Revit.Toolkit (Nice3point.Revit.Toolkit.External), written for DalriVio from its
// calls: the base classes that Revit's entry points run through.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Nice3point.Revit.Toolkit.External;

public abstract class ExternalApplication : IExternalApplication
{
    public UIControlledApplication Application { get; private set; }
    public Result Result { get; set; } = Result.Succeeded;

    public abstract void OnStartup();

    public virtual void OnShutdown() { }

    Result IExternalApplication.OnStartup(UIControlledApplication application)
    {
        Application = application;
        OnStartup();
        return Result;
    }

    Result IExternalApplication.OnShutdown(UIControlledApplication application)
    {
        OnShutdown();
        return Result.Succeeded;
    }
}

public abstract class ExternalCommand : IExternalCommand
{
    public ExternalCommandData ExternalCommandData { get; set; }
    public UIApplication UiApplication => ExternalCommandData.Application;
    public UIDocument UiDocument => UiApplication.ActiveUIDocument;
    public Document Document => UiDocument.Document;
    public View ActiveView => UiDocument.ActiveView;
    public Result Result { get; set; } = Result.Succeeded;
    public string ErrorMessage { get; set; } = string.Empty;
    public ElementSet ElementSet { get; private set; }

    public abstract void Execute();

    Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        ExternalCommandData = commandData;
        ElementSet = elements;
        Execute();
        message = ErrorMessage;
        return Result;
    }
}
