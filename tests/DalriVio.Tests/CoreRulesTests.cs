/*
 * Pins down three parts of DalriVio.Core. The first is parsing stable reference strings into
 * TokenizedReference objects. The second is mapping rebar geometry object ids to handle and target
 * kinds. The third is meeting planes and lines with the intersection helpers.
 */
using DalriVio.Core;

namespace DalriVio.Tests;

public class CoreRulesTests
{
    [Fact]
    public void TokenizedReferenceReadsPlainAndInstanceOfSymbolReferences()
    {
        // A plain reference has three colon-separated parts: the unique id, the geometry index and
        // the reference type.
        var plain = TokenizedReference.Create("beam-uid:7:SURFACE");
        Assert.IsNotType<InstanceOfSymbolTokenizedStableRep>(plain);
        Assert.Equal(("beam-uid", 7, ElementReferenceType.REFERENCE_TYPE_SURFACE), (plain.InstanceUniqueId, plain.GeometryObjectIndex, plain.ReferenceType));

        // An instance reference has six parts; its instance form joins the instance id with the
        // symbol's index and type.
        var instance = Assert.IsType<InstanceOfSymbolTokenizedStableRep>(TokenizedReference.Create("inst-uid:0:INSTANCE:sym-uid:12:LINEAR"));
        Assert.True(instance.IsInstance);
        Assert.Equal("sym-uid:12:LINEAR", instance.SymbolStableRep);
        Assert.Equal("inst-uid:12:LINEAR", instance.InstanceStableRep);

        // Two parts are too few and seven are too many; both are refused.
        Assert.Throws<ArgumentException>(() => TokenizedReference.Create("a:b"));
        Assert.Throws<ArgumentException>(() => TokenizedReference.Create("a:0:INSTANCE:b:1:SURFACE:x"));
    }

    [Fact]
    public void RebarGeomObjIdMapperKnowsTheHandleRanges()
    {
        // As asserted, 1002005 is an edge whose edge number is 5, while 1005001 has no handle type
        // and throws rather than giving a default.
        Assert.Equal(RebarHandleType.RebarPlane, RebarGeomObjIdMapper.GetHandleType(1001000));
        Assert.Equal(RebarHandleType.Edge, RebarGeomObjIdMapper.GetHandleType(1002005));
        Assert.Equal(5, RebarGeomObjIdMapper.ToEdgeNumber(1002005));
        Assert.Equal(RebarHandleType.EndOfBar, RebarGeomObjIdMapper.GetHandleType(1004999));
        Assert.Equal(TargetRebarConstraintType.OutOfPlaneExtent, RebarGeomObjIdMapper.GetTargetType(1005000));
        Assert.True(RebarGeomObjIdMapper.IsTarget(1100001));
        Assert.True(RebarGeomObjIdMapper.IsTarget(1103999));
        // Not every number from 1100001 to 1103999 is a target; 1101500, which lies between them,
        // is refused.
        Assert.False(RebarGeomObjIdMapper.IsTarget(1101500));
        Assert.False(RebarGeomObjIdMapper.IsHandle(0));
        Assert.False(RebarGeomObjIdMapper.IsTarget(-1));
        Assert.Throws<InvalidOperationException>(() => RebarGeomObjIdMapper.GetHandleType(1005001));
    }

    [Fact]
    public void IntersectionHelpersMeetPlanesAndLines()
    {
        var x = Plane.CreateByNormalAndOrigin(XYZ.BasisX, new XYZ(1, 0, 0));
        var y = Plane.CreateByNormalAndOrigin(XYZ.BasisY, new XYZ(0, 2, 0));
        var z = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, 3));

        Assert.True(IntersectionHelpers.Intersect3Planes(x, y, z, out var point));
        Assert.True(point.IsAlmostEqualTo(new XYZ(1, 2, 3)));
        // Two equal planes meet in a whole plane rather than a point, so no point is found.
        Assert.False(IntersectionHelpers.Intersect3Planes(x, x, z, out _));

        Assert.True(IntersectionHelpers.Intersect2Planes(x, y, out var line));
        Assert.True(line.Direction.IsAlmostEqualTo(XYZ.BasisZ));
        // The line runs along z through (1, 2), so a point straight above that spot projects at
        // distance 0.
        Assert.Equal(0, line.Project(new XYZ(1, 2, 7)).Distance, 9);
        Assert.False(IntersectionHelpers.Intersect2Planes(x, x, out _));

        Assert.True(IntersectionHelpers.IntersectLineWithPlane(z, Line.CreateUnbound(XYZ.Zero, -XYZ.BasisZ), out var parameter));
        // The line leaves the origin pointing down -z, so it reaches z = 3 at parameter -3.
        Assert.Equal(-3, parameter, 9);
        // A line along x is parallel to the plane z = 3 and never meets it.
        Assert.False(IntersectionHelpers.IntersectLineWithPlane(z, Line.CreateUnbound(XYZ.Zero, XYZ.BasisX), out _));
    }
}
