using DalriVio.Commands;

// TaskDialog answers and the ribbon are process-wide in the stand-ins, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalriVio.Tests;

/// <summary>
/// A stand-in document with a level and a plan view, in which the tests place rebar and annotations.
/// </summary>
internal class Model
{
    internal Model()
    {
        Document = new Document("model.rvt");
        Level = Document.Add(new Level { Name = "Level 0" });
        Plan = Document.Add(new ViewPlan { Name = "Plan", GenLevel = Level });
        Document.ActiveView = Plan;
        UiApplication = new UIApplication(Document);
    }

    internal Document Document { get; }
    internal Level Level { get; }
    internal ViewPlan Plan { get; }
    internal UIApplication UiApplication { get; }
    internal UIDocument UiDocument => UiApplication.ActiveUIDocument;

    internal FamilyInstance AddBeam() =>
        Document.Add(new FamilyInstance { Category = Category.Of(BuiltInCategory.OST_StructuralFraming), Name = "Beam" });

    internal Rebar AddRebar(params Curve[] curves) => Document.Add(new Rebar { Curves = [.. curves], Normal = XYZ.BasisX });

    internal void Select(params Element[] elements) => UiDocument.Selection.SetElementIds(elements.Select(x => x.Id).ToList());

    internal ICollection<ElementId> Selected => UiDocument.Selection.GetElementIds();

    /// <summary>A set of bars along X, laid out along Y.</summary>
    internal Rebar AddRebar(int positions = 1, double y = 0) => Document.Add(new Rebar
    {
        Curves = [Line.CreateBound(new XYZ(0, y, 0), new XYZ(10, y, 0))],
        Normal = XYZ.BasisY,
        NumberOfBarPositions = positions,
        LayoutRule = positions > 1 ? RebarLayoutRule.FixedNumber : RebarLayoutRule.Single
    });

    /// <summary>Runs the command behind the licence gate, as the tests begin there.</summary>
    internal T Run<T>() where T : RvtCommandBase, new()
    {
        var command = new T { ExternalCommandData = new ExternalCommandData { Application = UiApplication } };
        command.Command();
        return command;
    }
}
