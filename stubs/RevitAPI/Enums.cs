// Stand-in for Revit's RevitAPI.dll: the enumerations DalriVio names. Cast numbers keep their values.
namespace Autodesk.Revit.DB;

/// <summary>
/// Only a few members are defined here; Revit's enumerations hold many more.
/// </summary>
public enum BuiltInCategory
{
    INVALID = -1,
    OST_StructuralFraming = -2001320,
    OST_StructuralFoundation = -2001300,
    OST_Walls = -2000011,
    OST_Floors = -2000032,
    OST_Rebar = -2009000,
    OST_AreaRein = -2009003,
    OST_PathRein = -2009002,
    OST_FabricReinforcement = -2009016,
    OST_RebarTags = -2009010,
    OST_MultiReferenceAnnotations = -2000510,
    OST_PlanRegion = -2000191,
    OST_Viewports = -2000511,
    OST_Views = -2000279,
    OST_Levels = -2000240,
    OST_Dimensions = -2000260,
    OST_RebarBendingDetails = -2001104
}

public enum BuiltInParameter
{
    INVALID = -1,
    NUMBER_PARTITION_PARAM = -1154614,
    REBAR_NUMBER = -1154616,
    VIEW_BACK_CLIPPING = -1153300,
    VIEWER_BOUND_FAR_CLIPPING = -1153302,
    VIEWER_BOUND_OFFSET_FAR = -1153303
}

public enum ViewType
{
    Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report,
    DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport,
    ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal
}

public enum PlanViewPlane { UnderlayBottom = -1, TopClipPlane, CutPlane, BottomClipPlane, ViewDepthPlane }

public enum PlanViewDirection { Down, BottomUp }

public enum MultiplanarOption { IncludeOnlyPlanarCurves, IncludeAllMultiplanarCurves }

public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }

public enum AllowedValues { All, NonNegative, Positive, AnyValue = All }
