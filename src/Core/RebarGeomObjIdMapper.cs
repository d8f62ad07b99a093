/*
 * Classifies integer geometry-object ids from rebar constraints into Revit rebar handle types and
 * target constraint types. TryMapToRebarHandleType matches the id against single values and
 * half-open ranges. TryMapToTargetRebarConstraintType reuses that result and translates each
 * handle type to the target type of the same name. The Is methods report whether an id maps at
 * all, and the Get methods return the mapped type or throw InvalidOperationException for ids
 * outside every value and range. ToEdgeNumber strips the thousands from an id to give its position
 * within its block of one thousand.
 */
using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB.Structure;

namespace DalriVio.Core;

public static class RebarGeomObjIdMapper {
    /// <summary>
    /// Each range is half-open: a Start constant is included, and the next constant or the End
    /// constant is excluded. Ids from ProjectedSegmentDomainEnd up to CutSegmentDomainStart fall in
    /// no range and map to nothing.
    /// </summary>
    private const int RebarPlaneId = 1001000;
    private const int SpatialSegmentDomainStart = 1002000;
    private const int StartOfBarId = 1003000;
    private const int EndOfBarDomainStart = 1004000;
    private const int OutOfPlaneExtentId = 1005000;

    private const int ProjectedSegmentDomainStart = 1100000;
    private const int ProjectedSegmentDomainEnd = 1101000;
    
    private const int CutSegmentDomainStart = 1103000;
    private const int CutSegmentDomainEnd = 1104000;

    // Mapping the static Revit-ID variables to target rebar constraint types.
    private static bool TryMapToTargetRebarConstraintType(int id,
        out TargetRebarConstraintType targetRebarConstraintType) {
        // Only the five handle types that TryMapToRebarHandleType can produce reach this switch,
        // and each has a counterpart, so this method succeeds exactly when the handle mapping
        // succeeds.
        if (TryMapToRebarHandleType(id, out RebarHandleType rebarHandleType)) {
            switch (rebarHandleType) {
                case RebarHandleType.RebarPlane:
                    targetRebarConstraintType = TargetRebarConstraintType.RebarPlane;
                    return true;

                case RebarHandleType.StartOfBar:
                    targetRebarConstraintType = TargetRebarConstraintType.StartOfBar;
                    return true;

                case RebarHandleType.EndOfBar:
                    targetRebarConstraintType = TargetRebarConstraintType.EndOfBar;
                    return true;

                case RebarHandleType.Edge:
                    targetRebarConstraintType = TargetRebarConstraintType.Edge;
                    return true;

                case RebarHandleType.OutOfPlaneExtent:
                    targetRebarConstraintType = TargetRebarConstraintType.OutOfPlaneExtent;
                    return true;
            }
        }

        // RebarPlane here only fills the out parameter; callers must rely on the false return, not
        // on this value.
        targetRebarConstraintType = TargetRebarConstraintType.RebarPlane;
        return false;
    }

    // Convert a GeomObjId (any of the static unique number-variables) to a HandleType.
    private static bool TryMapToRebarHandleType(int id, out RebarHandleType rebarHandleType) {
        // Exact ids are checked before any range. For example, 1003000 matches StartOfBarId and is
        // excluded from the spatial segment range, while 1004007 lands in the EndOfBar range.
        switch (id) {
            case RebarPlaneId:
                rebarHandleType = RebarHandleType.RebarPlane;
                return true;

            case StartOfBarId:
                rebarHandleType = RebarHandleType.StartOfBar;
                return true;

            case OutOfPlaneExtentId:
                rebarHandleType = RebarHandleType.OutOfPlaneExtent;
                return true;

            default:
                if (EndOfBarDomainStart <= id && id < OutOfPlaneExtentId) {
                    rebarHandleType = RebarHandleType.EndOfBar;
                    return true;
                }

                if (SpatialSegmentDomainStart <= id && id < StartOfBarId) {
                    rebarHandleType = RebarHandleType.Edge;
                    return true;
                }

                // Spatial, projected and cut segment ranges all collapse to Edge; which edge is
                // meant is recovered separately through ToEdgeNumber.
                if (ProjectedSegmentDomainStart <= id && id < ProjectedSegmentDomainEnd) {
                    rebarHandleType = RebarHandleType.Edge;
                    return true;
                }
                
                if (CutSegmentDomainStart <= id && id < CutSegmentDomainEnd) {
                    rebarHandleType = RebarHandleType.Edge;
                    return true;
                }

                break;
        }

        // -1 is not a named RebarHandleType member; it only fills the out parameter when no
        // mapping exists.
        rebarHandleType = (RebarHandleType)(-1);
        return false;
    }

    /// <summary>
    /// Indicates whether the supplied GeomObjId is a valid target constraint.
    /// </summary>
    /// <param name="id">The supplied GeomObjId.</param>
    public static bool IsTarget(int id) {
        // -1 indicates an invalid geometry object and hence also an invalid constraint.
        if (id == -1) {
            return false;
        }

        // Any id other than -1 counts as a target exactly when it maps to a handle type, since
        // every handle type has a target counterpart.
        return IsHandle(id) || TryMapToTargetRebarConstraintType(id, out _);
    }

    public static bool IsHandle(int id) {
        // If it is an invalid or zero GeomObjId, it is not a handle.
        if (id is -1 or 0) {
            return false;
        }

        return TryMapToRebarHandleType(id, out _);
    }

    public static RebarHandleType GetHandleType(int id) {
        if (TryMapToRebarHandleType(id, out RebarHandleType result)) {
            return result;
        }

        // Reached for ids outside all mapped values and ranges, including -1 and 0.
        throw new InvalidOperationException();
    }

    public static TargetRebarConstraintType GetTargetType(int id) {
        if (TryMapToTargetRebarConstraintType(id, out TargetRebarConstraintType result)) {
            return result;
        }

        throw new InvalidOperationException();
    }

    public static int ToEdgeNumber(int id) {
        // Subtracts the id rounded down to a multiple of 1000. For example, 1002003 has 1002000
        // removed, leaving edge 3.
        return id - (int)Math.Floor(id / 1000.0) * 1000;
    }
}
