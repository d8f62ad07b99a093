/*
 * Base type for a serializable target that a rebar constraint can point at, plus helpers that read
 * a rebar's current constraints through Revit's RebarConstraintsManager.
 * GetFinalTargetHostFaceReference follows a constraint chain. It uses GetConstraintOnTarget, which
 * maps a target type to a handle type, then GetCurrentConstraintOnHandle, which finds that handle
 * with GetHandle. The two Create factories return a ConstraintTargetToFace or a
 * ConstraintTargetToRebar, either from a picked reference or by rebuilding an existing target.
 * Live Revit objects are kept out of XML, so after deserialization only serialized members such as
 * StableRep and UserOffset carry over.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DalriVio.RevitUtils;
using System.Xml.Serialization;

namespace DalriVio.Core
{
    /// <summary>
    /// Lets XmlSerializer write and read both derived target kinds through a member typed as
    /// ConstraintTarget.
    /// </summary>
    [XmlInclude(typeof(ConstraintTargetToFace))]
    [XmlInclude(typeof(ConstraintTargetToRebar))]
    public class ConstraintTarget
    {
        public ConstraintTarget() { }

        /// <summary>
        /// Live Revit reference, which is null after deserialization; StableRep holds its
        /// persistent string form.
        /// </summary>
        [XmlIgnore]
        public Reference? Reference { get; protected set; }
        [XmlIgnore]
        public HostData? Host { get; set; }
        [XmlAttribute]
        public string? StableRep { get; set; }
        /// <summary>
        /// User-set distance that GetPlane adds to the plane offset; it is written as the Offset
        /// attribute.
        /// </summary>
        [XmlAttribute("Offset")]
        public double UserOffset = 0;
        [XmlIgnore]
        public virtual XYZ? CoverNormal { get; protected set; }
        [XmlIgnore]
        public bool IsClearSpacing { get; set; }

        /// <summary>
        /// The base versions return no plane and a zero offset; subclasses override them.
        /// </summary>
        public virtual Plane? GetPlane(double clearOffset, double plainOffset) => null;
        public virtual double GetOffset(XYZ point) => 0;

        /// <summary>
        /// Follows rebar-to-rebar constraints recursively until it reaches a constraint to a host
        /// face or to cover, and returns that face's reference. A missing constraint or any other
        /// constraint type yields null. The edge number is forwarded only when the next target is
        /// an edge: bar A's start constrained to edge 2 of bar B recurses with (B, Edge, 2).
        /// </summary>
        public static Reference? GetFinalTargetHostFaceReference(
            Rebar rebar,
            TargetRebarConstraintType targetType,
            int edgeNumber = -1)
        {
            RebarConstraint? constraint = GetConstraintOnTarget(rebar, targetType, edgeNumber);
            if (constraint == null)
                return null;

            switch (constraint.GetConstraintType())
            {
                case RebarConstraintType.FixedDistanceToHostFace:
                case RebarConstraintType.ToCover:
                    return constraint.GetTargetHostFaceReference();
                case RebarConstraintType.ToOtherRebar:
                    return GetFinalTargetHostFaceReference(
                        constraint.GetTargetElement() as Rebar,
                        constraint.GetTargetRebarConstraintType(),
                        constraint.GetTargetRebarConstraintType() == TargetRebarConstraintType.Edge ? constraint.GetTargetRebarEdgeNumber() : -1);
            }

            return null;
        }

        /// <summary>
        /// Maps each TargetRebarConstraintType to the RebarHandleType of the same name. edgeNumber
        /// matters only for Edge, and any other value throws NotImplementedException.
        /// </summary>
        public static RebarConstraint? GetConstraintOnTarget(
            Rebar rebar,
            TargetRebarConstraintType targetRebarConstraintType,
            int edgeNumber = -1)
        {
            switch (targetRebarConstraintType)
            {
                case TargetRebarConstraintType.RebarPlane:
                    return GetCurrentConstraintOnHandle(rebar, RebarHandleType.RebarPlane);
                case TargetRebarConstraintType.OutOfPlaneExtent:
                    return GetCurrentConstraintOnHandle(rebar, RebarHandleType.OutOfPlaneExtent);
                case TargetRebarConstraintType.StartOfBar:
                    return GetCurrentConstraintOnHandle(rebar, RebarHandleType.StartOfBar);
                case TargetRebarConstraintType.EndOfBar:
                    return GetCurrentConstraintOnHandle(rebar, RebarHandleType.EndOfBar);
                case TargetRebarConstraintType.Edge:
                    return GetCurrentConstraintOnHandle(rebar, RebarHandleType.Edge, edgeNumber);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Throws instead of returning null when the rebar has no constraints manager or no
        /// matching handle, so a null result can only come from the manager's own
        /// GetCurrentConstraintOnHandle call.
        /// </summary>
        public static RebarConstraint? GetCurrentConstraintOnHandle(
            Rebar rebar,
            RebarHandleType handleType,
            int edgeNumber = -1)
        {
            RebarConstraintsManager manager = rebar.GetRebarConstraintsManager() ?? throw new Exception("GetRebarConstraintsManager() returned null");
            RebarConstrainedHandle? constrainedHandle = GetHandle(manager, handleType, edgeNumber) ?? throw new Exception("Cannot find the given handle");
            return manager.GetCurrentConstraintOnHandle(constrainedHandle);
        }

        /// <summary>
        /// Returns the first constrained handle of the given type. For Edge handles the edge number
        /// must also match, which picks the right edge when there are several. Returns null when
        /// nothing matches.
        /// </summary>
        internal static RebarConstrainedHandle? GetHandle(RebarConstraintsManager manager, RebarHandleType handleType, int edgeNumber = -1)
        {
            foreach (RebarConstrainedHandle handle in manager.GetAllConstrainedHandles())
                if (handle.GetHandleType() == handleType)
                {
                    if (handleType == RebarHandleType.Edge)
                    {
                        if (handle.GetEdgeNumber() == edgeNumber)
                            return handle;
                    }
                    else
                        return handle;
                }
            return null;
        }

        /// <summary>
        /// Builds a target from a picked reference by tokenizing its stable representation to find
        /// the instance element. A missing element gives null, a Rebar element gives a rebar
        /// target, and any other element gives a face target.
        /// </summary>
        internal static ConstraintTarget? Create(
            Document doc,
            Reference reference)
        {
            TokenizedReference tokenizedRep = TokenizedReference.Create(reference.ConvertToStableRepresentation(doc));
            Element? element = doc.GetElement(tokenizedRep.InstanceUniqueId);

            if (element == null)
                return null;

            if (element is Rebar)
                return ConstraintTargetToRebar.CreateFromReference(doc, reference);
            return ConstraintTargetToFace.CreateFromReference(doc, reference);
        }

        /// <summary>
        /// Builds a fresh target from an existing one. Face targets are always re-resolved from
        /// their Reference and their host's document, so both must be set. Rebar targets are
        /// re-resolved from the reference when one exists; otherwise they are built again from the
        /// stored rebar, type, edge number, bend number and angle. Any other type, null included,
        /// reaches the ArgumentException.
        /// </summary>
        internal static ConstraintTarget Create(ConstraintTarget target)
        {
            switch (target)
            {
                case ConstraintTargetToFace:
                    return ConstraintTargetToFace.CreateFromReference(target.Host!.Element!.Document, target.Reference!);

                case ConstraintTargetToRebar targetToRebar:
                    Rebar rebar = targetToRebar.Rebar!;
                    if (target.Reference != null)
                        return ConstraintTargetToRebar.CreateFromReference(target.Host!.Element!.Document, target.Reference!);
                    else 
                        return new ConstraintTargetToRebar( 
                            rebar,
                            targetToRebar.Type,
                            targetToRebar.EdgeNumber,
                            targetToRebar.BendNumber,
                            targetToRebar.Angle);
            }

            throw new ArgumentException();
        }
    }
}
