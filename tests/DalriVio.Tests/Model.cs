using DalriVio.Commands;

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
