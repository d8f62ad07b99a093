/*
 * Finds which geometry object of a Revit rebar element a picked reference points to, then sorts
 * that object's integer id into a rebar handle type or a target constraint type. The constructor
 * walks the rebar's geometry in the active view, matches lines and planar faces against the
 * reference, and stores the matched object's id. The conversion methods then place that id in
 * fixed bands of 1000, checking exact ids before ranges. Every public query reads only the stored
 * Id, so it is fixed once construction ends.
 */
using System.Linq;
using System;

namespace DalriVio.Core
{
    public class RebarGeomObjIdParser
    {
        // The following consts represent the domains per the documentation of Autodesk.Revit.DB.Structure.RebarHandleType.
        private const int RebarPlaneId = 1001000;
        private const int SpatialSegmentDomainStart = 1002000;
        private const int StartOfBarId = 1003000;
        private const int EndOfBarDomainStart = 1004000;
        private const int OutOfPlaneExtentId = 1005000;

        // These domains aren't explicitly discussed, but were determined by observation.
        private const int ProjectedSegmentDomainStart = 1100000;
        /// <summary>
        /// Range ends are exclusive, so the projected band covers 1100000 through 1100999.
        /// </summary>
        private const int ProjectedSegmentDomainEnd = ProjectedSegmentDomainStart + 1000;
        private const int CutSegmentDomainStart = 1103000;
        private const int CutSegmentDomainEnd = CutSegmentDomainStart + 1000;

        public RebarGeomObjIdParser(Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.Reference reference)
        {
            // Only rebar elements are searched. Any other element falls through to the -1 at the
            // end of the constructor.
            if (doc.GetElement(reference) is Autodesk.Revit.DB.Structure.Rebar rebar)
            {
                // ComputeReferences makes the line and face references available for the EqualTo
                // checks below. IncludeNonVisibleObjects lets hidden geometry match as well.
                // Geometry is taken for the active view, so results depend on which view is open.
                var options = new Autodesk.Revit.DB.Options
                {
                    ComputeReferences = true,
                    IncludeNonVisibleObjects = true,
                    View = doc.ActiveView
                };

                foreach (var geomObj in rebar.get_Geometry(options))
                {
                    // Watch out for closed profiles this way. Some empty reference assignments may occur.
                    if (geomObj is Autodesk.Revit.DB.Line line &&
                        line.Reference != null &&
                        line.Reference.EqualTo(reference))
                    {
                        // The first matching object wins. Returning here skips the -1 assignment.
                        Id = geomObj.Id;
                        return;
                    }

                    if (geomObj is Autodesk.Revit.DB.Solid solid)
                    {
                        // Only planar faces are compared. Faces of any other type in the solid can
                        // never match.
                        foreach (var face in solid.Faces
                            .OfType<Autodesk.Revit.DB.PlanarFace>())
                        {
                            if (face.Reference != null &&
                                face.Reference.EqualTo(reference))
                            {
                                Id = face.Id;
                                return;
                            }
                        }
                    }
                }

                // A rebar with no matching line or face leaves Id at its default of 0, not -1.
                // IsHandle rejects that 0 separately.
                return;
            }

            Id = -1;
        }

        /// <summary>
        /// The Rebar Geometry Object Id.
        /// </summary>
        public int Id { get; }

        private bool ConversionToRebarHandleType(out Autodesk.Revit.DB.Structure.RebarHandleType rebarHandleType)
        {
            // The three single-id handles are matched exactly first. Every other case below is a
            // band. For example, 1004002 lies in [1004000, 1005000) and becomes EndOfBar.
            switch (Id)
            {
                case RebarPlaneId:
                    rebarHandleType = Autodesk.Revit.DB.Structure.RebarHandleType.RebarPlane;
                    return true;
                case StartOfBarId:
                    rebarHandleType = Autodesk.Revit.DB.Structure.RebarHandleType.StartOfBar;
                    return true;
                case OutOfPlaneExtentId:
                    rebarHandleType = Autodesk.Revit.DB.Structure.RebarHandleType.OutOfPlaneExtent;
                    return true;
            }

            if (EndOfBarDomainStart <= Id && Id < OutOfPlaneExtentId)
            {
                rebarHandleType = Autodesk.Revit.DB.Structure.RebarHandleType.EndOfBar;
                return true;
            }

            // Spatial, projected and cut segments all map to Edge. For example, 1002003 lies in
            // [1002000, 1003000).
            if (SpatialSegmentDomainStart <= Id && Id < StartOfBarId)
            {
                rebarHandleType = Autodesk.Revit.DB.Structure.RebarHandleType.Edge;
                return true;
            }

            if (ProjectedSegmentDomainStart <= Id && Id < ProjectedSegmentDomainEnd)
            {
                rebarHandleType = Autodesk.Revit.DB.Structure.RebarHandleType.Edge;
                return true;
            }

            if (CutSegmentDomainStart <= Id && Id < CutSegmentDomainEnd)
            {
                rebarHandleType = Autodesk.Revit.DB.Structure.RebarHandleType.Edge;
                return true;
            }

            // The cast -1 is only a placeholder output, so callers must rely on the returned bool.
            rebarHandleType = (Autodesk.Revit.DB.Structure.RebarHandleType)(-1);
            return false;
        }

        private bool ConversionToTargetRebarConstraintType(out Autodesk.Revit.DB.Structure.TargetRebarConstraintType targetRebarConstraintType)
        {
            // The target type comes entirely from the handle type, mapping each handle member to
            // the target member of the same name.
            if (ConversionToRebarHandleType(out var rebarHandleType))
            {
                switch (rebarHandleType)
                {
                    case Autodesk.Revit.DB.Structure.RebarHandleType.RebarPlane:
                        targetRebarConstraintType = Autodesk.Revit.DB.Structure.TargetRebarConstraintType.RebarPlane;
                        return true;
                    case Autodesk.Revit.DB.Structure.RebarHandleType.StartOfBar:
                        targetRebarConstraintType = Autodesk.Revit.DB.Structure.TargetRebarConstraintType.StartOfBar;
                        return true;
                    case Autodesk.Revit.DB.Structure.RebarHandleType.EndOfBar:
                        targetRebarConstraintType = Autodesk.Revit.DB.Structure.TargetRebarConstraintType.EndOfBar;
                        return true;
                    case Autodesk.Revit.DB.Structure.RebarHandleType.Edge:
                        targetRebarConstraintType = Autodesk.Revit.DB.Structure.TargetRebarConstraintType.Edge;
                        return true;
                    case Autodesk.Revit.DB.Structure.RebarHandleType.OutOfPlaneExtent:
                        targetRebarConstraintType = Autodesk.Revit.DB.Structure.TargetRebarConstraintType.OutOfPlaneExtent;
                        return true;
                    default:
                        break;
                }
            }

            // RebarPlane here is only a placeholder output when conversion fails. It is not a real
            // result.
            targetRebarConstraintType = Autodesk.Revit.DB.Structure.TargetRebarConstraintType.RebarPlane;
            return false;
        }

        /// <summary>
        /// Whether the parsed object is a target rebar constraint.
        /// </summary>
        /// <returns>Boolean</returns>
        public bool IsTarget()
        {
            // An Id of -1, meaning no rebar was found, is rejected before any conversion is
            // attempted.
            if (Id == -1)
                return false;

            // Any handle counts as a target, so the target conversion runs only when the handle
            // check fails.
            return IsHandle() || // Handle Map contains EVERYTHING.
                ConversionToTargetRebarConstraintType(out var _);
        }

        /// <summary>
        /// Whether the parsed object is a rebar handle map.
        /// </summary>
        /// <returns>Boolean</returns>
        public bool IsHandle()
        {
            // 0 is the value left when a rebar matched nothing. -1 means the element was not a
            // rebar.
            if (Id == -1 || Id == 0)
                return false;

            return ConversionToRebarHandleType(out var _);
        }

        /// <summary>
        /// Get rebar handle type. Will throw exception if conversion fails.
        /// </summary>
        /// <returns>Autodesk.Revit.DB.Structure.RebarHandleType</returns>
        /// <exception cref="InvalidOperationException" />
        public Autodesk.Revit.DB.Structure.RebarHandleType GetHandleType()
        {
            // Unlike IsHandle, no sentinel check happens here. -1 or 0 fall outside every band, so
            // the conversion fails and this throws.
            if (ConversionToRebarHandleType(out var rebarHandleType))
                return rebarHandleType;
            else
                throw new InvalidOperationException();
        }

        /// <summary>
        /// Get target rebar constraint type. Will throw an exception if conversion fails.
        /// </summary>
        /// <returns>Autodesk.Revit.DB.Structure.TargetRebarConstraintType</returns>
        /// <exception cref="InvalidOperationException" />
        public Autodesk.Revit.DB.Structure.TargetRebarConstraintType GetTargetType()
        {
            // This throws in exactly the cases where the handle conversion fails, because the
            // target conversion depends on it.
            if (ConversionToTargetRebarConstraintType(out var targetRebarConstraintType))
                return targetRebarConstraintType;
            else
                throw new InvalidOperationException();
        }

        /// <summary>
        /// Limited mapping of rebar geometry object ids as edge indices.
        /// </summary>
        /// <returns>Edge Index. Range: [0, 1, 2, 3]</returns>
        public int ToEdgeNumber()
        {
            // This takes the id's remainder within its block of 1000. For 1002003, floor(1002.003)
            // is 1002, and 1002003 - 1002000 gives edge 3. The result is not checked against the
            // documented 0 to 3 range.
            return Id - (int)Math.Floor(Id / 1000d) * 1000;
        }
    }
}
