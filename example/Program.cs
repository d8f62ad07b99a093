// The start: plays Revit's part for the add-in on the stand-ins. It makes a document, loads App as Revit does
// and presses each ribbon button, printing what each command answers.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using DalriVio;

// Builds a small model in memory, starts App, then runs every listed command against that one
// model, so each command sees what the commands before it changed. The model holds a level and its
// plan, which becomes the active view, and a section. It also holds a concrete beam with a
// rectangular profile and two rebar sets of one bar type and shape hosted in the beam. A tag marks
// the bottom set in the plan, and the model has a multi-reference annotation type. Startup and
// each command run inside their own try, so a failure is printed and the next step still runs.
var document = new Document("Example.rvt");
var level = document.Add(new Level { Name = "Level 0" });
var plan = document.Add(new ViewPlan { Name = "Level 0", GenLevel = level });
document.Add(new ViewSection { Name = "Section 1", Origin = new XYZ(0, -1, 0), ViewDirection = -XYZ.BasisY, UpDirection = XYZ.BasisZ });
var profile = new CurveLoop();
XYZ[] corners = [new(0, 0, 0), new(0, 1, 0), new(0, 1, 2), new(0, 0, 2)];
// i runs from 0 to 3, and (i + 1) % 4 wraps the last edge back to corner 0, which closes the loop:
// the fourth line runs from (0,0,2) to (0,0,0), giving a 1 by 2 rectangle in the plane x = 0.
for (var i = 0; i < 4; i++) profile.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
var beam = document.Add(new FamilyInstance
{
    Name = "Concrete beam", Category = Category.Of(BuiltInCategory.OST_StructuralFraming), StructuralMaterialType = StructuralMaterialType.Concrete
});
// Extruding that profile 10 along X gives a beam body spanning x 0 to 10, y 0 to 1 and z 0 to 2.
beam.Geometry.Add(GeometryCreationUtilities.CreateExtrusionGeometry([profile], XYZ.BasisX, 10));
var barType = document.Add(new RebarBarType { Name = "12" });
var shape = document.Add(new RebarShape { Name = "00", RebarStyle = RebarStyle.Standard });
// Each set is one straight bar from x 0.1 to 9.9, which is 0.1 in from each beam end, at the given
// y and z, with Normal along Y.
Rebar AddSet(double y, double z, int positions) => document.Add(new Rebar
{
    TypeId = barType.Id, ShapeId = shape.Id, HostId = beam.Id, Normal = XYZ.BasisY, Spacing = 0.25, NumberOfBarPositions = positions,
    LayoutRule = RebarLayoutRule.FixedNumber, Curves = [Line.CreateBound(new XYZ(0.1, y, z), new XYZ(9.9, y, z))]
});
// The bottom set sits 0.1 above the beam's underside with 4 positions. The second set, at z 1.9,
// sits 0.1 below the top with 3 positions and gets no tag.
var bottom = AddSet(0.1, 0.1, 4);
AddSet(0.1, 1.9, 3);
var tag = new IndependentTag { OwnerViewId = plan.Id };
tag.TaggedIds.Add(bottom.Id);
document.Add(tag);
document.Add(new MultiReferenceAnnotationType { Name = "Rebar annotation" });
// The plan is the view the commands read as ActiveView, and it is also the tag's owner view.
document.ActiveView = plan;

Console.WriteLine("Revit loads the add-in: IExternalApplication.OnStartup");
try
{
    Console.WriteLine($"  Result: {((IExternalApplication)new App()).OnStartup(new UIControlledApplication())}");
}
catch (Exception e)
{
    Console.WriteLine($"  OnStartup threw {e.GetType().Name} in {e.TargetSite?.DeclaringType?.Name}.{e.TargetSite?.Name}: {e.Message}");
}

// The buttons of the ribbon, as App lays them out.
string[] buttons =
[
    "CreateByConstraints", "SetRebarUnobscuredSolid", "SetRebarObscuredSolid", "ReinfCategoriesVisibility", "SelectRebar",
    "SelectRebarWithSinglePerpendicularLineVisible", "SelectRebarWithoutAnnotation", "SelectRebarWithoutBendingDetail", "Annotate",
    "CycleRebarPresentationPrev", "CycleRebarPresentationNext", "LicenseDetailsCommand"
];
var application = new UIApplication(document);
foreach (var button in buttons)
{
    Console.WriteLine($"Button {button}: IExternalCommand.Execute");
    // The name is looked up as a type in App's assembly under DalriVio.Commands. The first true
    // makes GetType throw on an unknown name, and the second lets Activator use a non-public
    // constructor.
    var command = (IExternalCommand)Activator.CreateInstance(typeof(App).Assembly.GetType("DalriVio.Commands." + button, true), true)!;
    // The message starts empty and goes in by ref, so the printed text is whatever the command
    // wrote back.
    var message = string.Empty;
    try
    {
        // Each press gets a new, empty ElementSet, while every command shares one UIApplication
        // and so one document.
        var result = command.Execute(new ExternalCommandData { Application = application }, ref message, new ElementSet());
        Console.WriteLine($"  Result: {result}, message: \"{message}\"");
    }
    catch (Exception e)
    {
        Console.WriteLine($"  Execute threw {e.GetType().Name} in {e.TargetSite?.DeclaringType?.Name}.{e.TargetSite?.Name}: {e.Message}");
    }
}
