/*
 * Builds a reference plane on a rebar's shape for one kind of constraint target: a bar end, a
 * straight segment, the bar plane or its out-of-plane extent, an interior bend or a hook bend. It
 * then offsets that plane along a cover direction. The constructor takes the rebar's centreline
 * curves, strips hook segments, and derives RefPlane and IsFlipped from the rebar's shape normal.
 * The static factories and CreateFromReference choose the target kind and indices. GetPlane and
 * GetOffset read the stored plane, and CreateFromReference also aligns IsFlipped with the nearest
 * fixed-distance host face.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DalriVio.RevitUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DalriVio.Core
{
    /// <summary>
    /// A container for various logic around a way to reference and compute the host faces attached to rebars, basically determine where they attach to the host
    /// </summary>
    [XmlType(nameof(Autodesk.Revit.DB.Structure.Rebar))]
    public class ConstraintTargetToRebar : ConstraintTarget
    {
        /// <summary>
        /// EdgeNumber, BendNumber and Angle only matter for some target types; the factories pass
        /// -1 for unused ones, and CreateFromReference passes 0 for bend and angle.
        /// </summary>
        internal ConstraintTargetToRebar(Rebar rebar,
            TargetRebarConstraintType type, int edge,
            int bend, int angle)
        {
            Rebar = rebar;
            RebarId = rebar.Id.Value;
            Type = type;
            EdgeNumber = edge;
            BendNumber = bend;
            Angle = angle;
            Host = new HostData(rebar.Document.GetElement(rebar.GetHostId()));
            BendData = rebar.GetBendData();


            IList<Curve> curves = Rebar.GetCenterlineCurves(false, false, false,
                MultiplanarOption.IncludeAllMultiplanarCurves,
                0);


            // Keeps only straight segments, dropping the last one when the end has a hook and the
            // first one when the start has a hook; for example, with hooks at both ends the lines
            // L0..L3 become L1, L2, so EdgeNumber indexes the bar's own straight segments.
            IEnumerable<Line> lines = curves.OfType<Line>()
                .Reverse()
                .Skip(Rebar.GetHookTypeId(1) == ElementId.InvalidElementId ? 0 : 1)
                .Reverse()
                .Skip(Rebar.GetHookTypeId(0) == ElementId.InvalidElementId ? 0 : 1);

            RebarShapeDrivenAccessor accessor = Rebar.GetShapeDrivenAccessor();

            // The normal points to the side where the bars are distributed, so OutOfPlaneExtent
            // below moves along it by ArrayLength.
            XYZ normal = accessor.BarsOnNormalSide ?
                accessor.Normal :
                accessor.Normal.Negate();

            XYZ firstPoint = lines.First().Origin;

            switch (Type)
            {
                case TargetRebarConstraintType.RebarPlane:
                    RefPlane = Plane.CreateByNormalAndOrigin(normal, firstPoint);
                    break;
                case TargetRebarConstraintType.StartOfBar:
                    Line firstLine = lines.First();
                    // Basis X is the normal and Y is direction × normal, so the plane normal X × Y
                    // equals the segment direction when the segment is perpendicular to the
                    // normal; the plane faces along the bar from its start.
                    RefPlane = Plane.CreateByOriginAndBasis(firstLine.GetEndPoint(0), normal, firstLine.Direction.CrossProduct(normal));
                    break;
                case TargetRebarConstraintType.EndOfBar:
                    Line lastLine = lines.Last();
                    // Using the reversed direction makes the plane normal point back along the
                    // last segment from its end point.
                    RefPlane = Plane.CreateByOriginAndBasis(lastLine.GetEndPoint(1), normal, lastLine.Direction.Negate().CrossProduct(normal));
                    break;
                case TargetRebarConstraintType.Edge:
                    Line sideLine = lines.ElementAt(EdgeNumber);
                    // Plane normal is shape normal × segment direction, perpendicular to the
                    // segment within the bar plane.
                    RefPlane = Plane.CreateByOriginAndBasis(sideLine.Origin, normal, sideLine.Direction);
                    break;
                case TargetRebarConstraintType.OutOfPlaneExtent:
                    RefPlane = Plane.CreateByNormalAndOrigin(normal, firstPoint + normal * accessor.ArrayLength);
                    break;
                case TargetRebarConstraintType.BarBend:
                    // Hook arcs are stripped the same way as the lines, and BendNumber is 1-based,
                    // so BendNumber 2 selects the second interior arc.
                    Arc arc = curves.OfType<Arc>().Reverse().Skip((Rebar.GetHookTypeId(1) == ElementId.InvalidElementId ? 0 : 1))
                        .Reverse().Skip(Rebar.GetHookTypeId(0) == ElementId.InvalidElementId ? 0 : 1).ElementAt(BendNumber - 1);
                    double param = 0.5;
                    // With angle 0 the plane sits at the arc end next to the given edge; for
                    // example, BendNumber 2 with EdgeNumber 1 evaluates at parameter 0, and any
                    // other edge at parameter 1; otherwise the arc midpoint is used.
                    if (Angle == 0)
                    {
                        if (EdgeNumber == BendNumber - 1)
                            param = 0d;
                        else
                            param = 1d;
                    }
                    Transform pointTransform = arc.ComputeDerivatives(param, true);
                    // Plane Y points from the point on the arc to the arc centre, so the plane
                    // normal is shape normal × radial direction.
                    RefPlane = Plane.CreateByOriginAndBasis(pointTransform.Origin, normal, (arc.Center - pointTransform.Origin).Normalize());
                    // Flipped when that plane normal does not match the unit tangent at the
                    // evaluated point, so the cover direction follows the tangent.
                    IsFlipped = !RefPlane.Normal.IsAlmostEqualTo(pointTransform.BasisX.Normalize());
                    break;
                case TargetRebarConstraintType.HookBend:
                    // EdgeNumber 0 means the start hook: its arc is reversed so parameter 0 lies
                    // where the hook meets the bar, and the comparison below uses the negated
                    // tangent to match.
                    Arc currentArc = EdgeNumber == 0 ? curves.OfType<Arc>().First().CreateReversed() as Arc : curves.OfType<Arc>().Last();
                    XYZ origin = currentArc.GetEndPoint(0);
                    Transform transform = currentArc.ComputeDerivatives(0d, true);
                    RefPlane = Plane.CreateByOriginAndBasis(origin, normal, (currentArc.Center - origin).Normalize());
                    if (EdgeNumber == 0)
                        IsFlipped = !RefPlane.Normal.IsAlmostEqualTo(transform.BasisX.Normalize().Negate());
                    else
                        IsFlipped = !RefPlane.Normal.IsAlmostEqualTo(transform.BasisX.Normalize());
                    break;
                // Any other type leaves RefPlane unset, so GetPlane and CoverNormal cannot be used
                // on such an instance.
                default:
                   
                    break;
            }
        }

        /// <summary>
        /// Parameterless constructor for XML serialization; Rebar, RefPlane and the other get-only
        /// members stay unset.
        /// </summary>
        public ConstraintTargetToRebar() { }

        /// <summary>
        /// Only this flag among this class's own members is serialized, as an attribute; it reads
        /// and writes IsClearSpacing.
        /// </summary>
        [XmlAttribute]
        public bool UseClearBarSpacing
        {
            get
            {
                return IsClearSpacing;
            }
            set
            {
                IsClearSpacing = value;
            }
        }
        [XmlIgnore]
        public Rebar Rebar { get; }

        [XmlIgnore]
        public long RebarId { get; }

        [XmlIgnore]
        public TargetRebarConstraintType Type { get; }

        [XmlIgnore]
        public int EdgeNumber { get; private set; }

        [XmlIgnore]
        public int Angle { get; }

        [XmlIgnore]
        public int BendNumber { get; }

        [XmlIgnore]
        public RebarBendData BendData { get; }

        public override Plane GetPlane(double clearOffset, double plainOffset)
        {
            // Example: UserOffset 0, plainOffset 0.1, clear spacing on, BarModelDiameter 0.04 and
            // clearOffset 0.05 give 0.1 - 0.02 + 0.05 = 0.13 along CoverNormal.
            double offset = UserOffset + plainOffset + (UseClearBarSpacing ? (-BendData.BarModelDiameter / 2d + clearOffset) : 0d);

            // Negating XVec when flipped also negates the plane normal X × Y, so the returned
            // plane faces along CoverNormal.
            return Plane.CreateByOriginAndBasis(RefPlane.Origin + CoverNormal * offset
                , IsFlipped ? RefPlane.XVec.Negate() : RefPlane.XVec
                , RefPlane.YVec);
        }

        public override double GetOffset(XYZ point)
        {
            // Measures from point against the unoffset plane along the reversed cover normal; the
            // result is whatever IntersectLineWithPlane reports through its out value.
            ConstrainedRebarFactory.IntersectLineWithPlane(GetPlane(0d,0d), Line.CreateUnbound(point, CoverNormal.Negate()), out double value);
            return value;
        }

        [XmlIgnore]
        public Plane RefPlane { get; }

        /// <summary>
        /// Reverses the element normal if reference is "flipped"
        /// </summary>
        public override XYZ CoverNormal => RefPlane.Normal * (IsFlipped ? -1 : 1);

        [XmlIgnore]
        public bool IsFlipped { get; set; } = false;

        internal void FlipToCover()
        {
            // A null normal, from bend targets or when no suitable host constraint exists, leaves
            // IsFlipped unchanged.
            XYZ normal = GetClosestHostFaceNormal();
            if (normal != null)
            {
                // The assignment reads CoverNormal under the current IsFlipped; starting from
                // false, as the five handle target types do after construction, CoverNormal ends
                // with a non-negative dot product with the host face normal.
                IsFlipped = (normal.DotProduct(CoverNormal) < 0d);
            }
            
        }

        public static ConstraintTargetToRebar CreateFromReference(Document doc, Reference reference)
        {
            if (!(doc.GetElement(reference) is Rebar rebar))
            {
                throw new System.Exception("The element behind the reference is not Rebar");
            }

            RebarGeomObjIdParser parser = new RebarGeomObjIdParser(doc, reference);

            if (parser.Id == -1)
                throw new System.Exception("Error construting the RebarGeomObjIdParser");

            if (!parser.IsTarget())
                throw new System.Exception("The RebarGeomObjIdParser is not target");

            TargetRebarConstraintType type = parser.GetTargetType();

            // Only Edge targets take an edge index from the parser; other types get -1.
            int edge = type == TargetRebarConstraintType.Edge ? parser.ToEdgeNumber() : -1;

            ConstraintTargetToRebar target = new ConstraintTargetToRebar(rebar, type, edge, 0, 0);

            target.Reference = reference;

            target.StableRep = reference.ConvertToStableRepresentation(doc);
            // Flipping runs after Reference and StableRep are set, on the plane the constructor
            // computed.
            target.FlipToCover();
            return target;
        }

        public static ConstraintTargetToRebar CreateEnd(Rebar rebar, int end)
        {
            // end 0 selects the start of the bar, and any other value selects the end.
            return new ConstraintTargetToRebar(rebar, end == 0 ? TargetRebarConstraintType.StartOfBar : TargetRebarConstraintType.EndOfBar, -1, -1, -1);
        }

        public static ConstraintTargetToRebar CreateEdge(Rebar rebar, int edge)
        {
            return new ConstraintTargetToRebar(rebar, TargetRebarConstraintType.Edge, edge, -1, -1);
        }

        public static ConstraintTargetToRebar CreateExtent(Rebar rebar, int extent)
        {
            // extent 0 selects the bar plane itself, and any other value selects the far extent of
            // the bar array.
            return new ConstraintTargetToRebar(rebar, extent == 0 ? TargetRebarConstraintType.RebarPlane : TargetRebarConstraintType.OutOfPlaneExtent, -1, -1, -1);
        }

        public static ConstraintTargetToRebar CreateBarBend(Rebar rebar, int edge, int bend, int angle)
        {
            return new ConstraintTargetToRebar(rebar, TargetRebarConstraintType.BarBend, edge, bend, angle);
        }

        public static ConstraintTargetToRebar CreateHookBend(Rebar rebar, int end, int angle)
        {
            // end becomes EdgeNumber, which the constructor reads as 0 for the start hook and any
            // other value for the end hook.
            return new ConstraintTargetToRebar(rebar, TargetRebarConstraintType.HookBend, end, -1, angle);
        }

        #region private methods

        private Plane GetFinalHostFace()
        {
            Reference reference = GetFinalTargetHostFaceReference(Rebar, Type, EdgeNumber);

            if (reference is null) return null;

            IEnumerable<Face> facesEnum = InstanceGeomTools.GetInstanceFacesFromReferences(Rebar, new Reference[] { reference }, new Options { ComputeReferences = true, IncludeNonVisibleObjects = false });

            // Throws unless the first face resolved from the reference is planar.
            if (!(facesEnum.FirstOrDefault() is PlanarFace face))
            {
                throw new System.Exception("Cannot find the instance face specified by the reference, or it is not a planarface");
            }

            return Plane.CreateByNormalAndOrigin(face.FaceNormal, face.Origin);
        }

        private XYZ GetClosestHostFaceNormal()
        {
            RebarHandleType type;
            // Only the five handle-based target types map to a handle type; bends return null.
            switch (Type)
            {
                case TargetRebarConstraintType.RebarPlane:
                    type = RebarHandleType.RebarPlane;
                    break;
                case TargetRebarConstraintType.StartOfBar:
                    type = RebarHandleType.StartOfBar;
                    break;
                case TargetRebarConstraintType.EndOfBar:
                    type = RebarHandleType.EndOfBar;
                    break;
                case TargetRebarConstraintType.Edge:
                    type = RebarHandleType.Edge;
                    break;
                case TargetRebarConstraintType.OutOfPlaneExtent:
                    type = RebarHandleType.OutOfPlaneExtent;
                    break;
                default:
                    return null;
            }

            RebarConstraintsManager manager = Rebar.GetRebarConstraintsManager();

            RebarConstrainedHandle handle = GetHandle(manager, type, EdgeNumber);

            if (handle is null) return null;

            // Starts at 1 so that only candidates closer than 1 in absolute distance qualify; the
            // strict comparison keeps the first candidate on a tie.
            double distance = 1d;
            RebarConstraint constraint = null;

            foreach (var item in manager.GetConstraintCandidatesForHandle(handle))
            {
                if (item.IsFixedDistanceToHostFace() && Math.Abs(item.GetDistanceToTargetHostFace()) < distance)
                {
                    constraint = item;
                    distance = Math.Abs(item.GetDistanceToTargetHostFace());
                }
            }

            if (constraint is null) return null;

            Transform tr = Transform.Identity;


            // The transform passed to the call is applied to the host face normal before it is
            // returned.
            if (constraint.GetTargetHostFaceAndTransform(0, tr) is PlanarFace face)
            {
                return tr.OfVector(face.FaceNormal);
            }

            return null;
        }



        #endregion
    }

}
