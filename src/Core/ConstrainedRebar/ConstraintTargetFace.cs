/*
 * Represents a picked host face as a constraint target. The constructor resolves the host, its
 * cover type for that face, the picked point and the instance face, and builds Plane only when
 * that face is planar. Setting Reference also recomputes StableRep from the host's document; the
 * comparer uses StableRep for equality, and RebuildReference parses it back into a reference and
 * fetches the face again.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace DalriVio.Core.ConstrainedRebar
{
    public class ConstraintTargetFace : ConstraintTarget
    {
        private Reference reference;

        public ConstraintTargetFace(Document doc, Reference reference)
        {
            this.Host = doc.GetElement(reference);
            // Cover type is read for this specific face, so faces of one host can have different
            // covers.
            this.RebarCoverType = RebarHostData.GetRebarHostData(this.Host).GetCoverType(reference);
            this.Reference = reference;
            this.PickedPoint = reference.GlobalPoint;
            this.PlanarFace = InstanceGeomTools.GetInstanceFaceFromReference(this.Host, reference)
                as PlanarFace;

            // For a non-planar face, Plane stays null and Normal and GetConstrainedBarPlane cannot
            // be used; HostGeomData drops such targets.
            if (this.PlanarFace != null)
            {
                this.Plane = Plane.CreateByNormalAndOrigin(this.PlanarFace.FaceNormal, this.PlanarFace.Origin);
            }
        }

        public string StableRep { get; private set; }
        public Reference Reference
        {
            get => this.reference;
            protected set
            {
                this.reference = value;
                // The setter reads Host.Document, so Host must be assigned before Reference, as
                // the constructor does.
                this.StableRep = this.reference.ConvertToStableRepresentation(this.Host.Document);
            }
        }
        public XYZ PickedPoint { get; }
        public bool IsToCover
        {
            get
            {
                return this.IsClearSpacing;
            }

            set
            {
                this.IsClearSpacing = value;
            }
        }
        public PlanarFace PlanarFace { get; private set; }
        public RebarCoverType RebarCoverType { get; }
        public RebarConstraintType ConstraintType =>
            this.IsToCover ? RebarConstraintType.ToCover :
                RebarConstraintType.FixedDistanceToHostFace;
        public override XYZ Normal => this.PlanarFace.FaceNormal;

        public override Plane GetConstrainedBarPlane(double clearOffset)
        {
            // Cover applies only when IsToCover is on and a cover type exists, giving Offset -
            // CoverDistance + clearOffset; for example Offset 0, cover 0.1 and clearOffset -0.02
            // give -0.12 along the face normal. Otherwise the offset is just Offset and
            // clearOffset is ignored.
            double offset = this.Offset + ((this.RebarCoverType != null && this.IsToCover) ? 1 : 0) *
                (-(this.RebarCoverType?.CoverDistance ?? 0) + clearOffset);
            return Plane.CreateByNormalAndOrigin(
                this.PlanarFace.FaceNormal, this.PlanarFace.Origin + this.PlanarFace.FaceNormal * offset);
        }

        /// <summary>
        /// sets stable rep and planar face
        /// </summary>
        internal void RebuildReference()
        {
            // Assigning through the property setter recomputes StableRep from the reparsed
            // reference before the face is fetched again.
            this.Reference = Reference.ParseFromStableRepresentation(this.Host.Document, this.StableRep);
            this.PlanarFace = InstanceGeomTools.GetInstanceFaceFromReference(this.Host, this.Reference) as PlanarFace;
        }
    }
}
