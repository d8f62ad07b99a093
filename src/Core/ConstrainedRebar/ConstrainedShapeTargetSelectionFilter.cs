/*
 * Implements Revit's selection filter that decides which elements and references a user may pick
 * as the next shape target of a constrained rebar. Revit calls AllowElement before AllowReference,
 * and this class relies on that order: AllowElement stores the element in a field that
 * AllowReference then reads. Other rebar and valid rebar hosts pass the element stage. The
 * reference stage checks the reference kind, builds a ConstraintTarget, and rejects targets that
 * are not perpendicular to the model plane, repeat or parallel a recent pick, or would leave a
 * complete target set unsolvable or undistributable. The trial addition is made on a copy built
 * from the model.
 */
namespace DalriVio.Core.ConstrainedRebar
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;
    using Autodesk.Revit.UI.Selection;
    using System.Collections.Generic;
    using System.Linq;

    internal class ConstrainedShapeTargetSelectionFilter : ISelectionFilter
    {
        private readonly Document doc;
        private readonly ElementId rebarId;
        private readonly ConstrainedRebarModel model;
        private readonly ConstrainedShapeComposer composer;
        private readonly ConstrainedDistributor distributor;
        /// <summary>
        /// Written by AllowElement and read by the next AllowReference call, so it always holds the
        /// element of the latest element check.
        /// </summary>
        private Element element;

        public ConstrainedShapeTargetSelectionFilter(Document doc, ElementId rebarId, ConstrainedRebarModel model,
            ConstrainedShapeComposer composer, ConstrainedDistributor distributor)
        {
            this.doc = doc;
            this.rebarId = rebarId;
            this.model = model;
            this.composer = composer;
            this.distributor = distributor;
        }

        public bool AllowElement(Element elem)
        {
            this.element = elem;

            if (this.element is Rebar)
            {
                // A null rebarId excludes no rebar, so every rebar element passes.
                if (this.rebarId == null)
                {
                    return true;
                }

                // Only the rebar being edited is refused, compared by element id.
                return !new ElementIdComparer().Equals(
                    this.element.Id, this.rebarId);
            }

            // Non-rebar elements pass only if Revit accepts them as rebar hosts.
            return RebarHostData.IsValidHost(this.element);
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            if (this.element is Rebar rebar)
            {
                // Rebar can only be picked through a surface or a linear reference; point and
                // other reference kinds are refused.
                if (reference.ElementReferenceType !=
                        ElementReferenceType.REFERENCE_TYPE_SURFACE
                    && reference.ElementReferenceType !=
                        ElementReferenceType.REFERENCE_TYPE_LINEAR)
                {
                    return false;
                }

                if (!rebar.IsRebarShapeDriven())
                {
                    return false;
                }

                TokenizedReference tokRef = TokenizedReference.Create(reference
                    .ConvertToStableRepresentation(this.doc));

                int geomObjIndex = tokRef.GeometryObjectIndex;

                // The geometry object index comes from the stable representation and must map to a
                // rebar constraint target.
                if (!RebarGeomObjIdMapper.IsTarget(geomObjIndex))
                {
                    return false;
                }
            }
            else // Host must be selected
            {
                // Surfaces can only be planar 
                if (reference.ElementReferenceType !=
                        ElementReferenceType.REFERENCE_TYPE_SURFACE)
                {
                    return false;
                }

                // We want planar face
                if (!(this.element.GetGeometryObjectFromReference(reference) is PlanarFace))
                {
                    return false;
                }

                // A host face is accepted only if the host's rebar data reports it as exposed.
                if (!RebarHostData.GetRebarHostData(this.element).IsFaceExposed(reference))
                {
                    return false;
                }
            }

            // With no targets yet, any reference that passed the kind checks is accepted without
            // geometric checks.
            if (this.model.ShapeTargets.Count == 0)
            {
                return true;
            }

            // Builds the candidate the same way the model would store it, so its normal and
            // identity can be compared.
            ConstraintTarget newTarget = ConstraintTarget.Create(
                this.doc, reference);

            // do not allow selecting targets parallel to the primary distribution direction
            if (this.model.Plane != null && !newTarget.Normal.DotProduct(this.model.Plane.Normal)
                .IsAlmostEqual(0.0))
            {
                // The candidate normal must be almost perpendicular to the model plane normal:
                // with plane normal (0,0,1), a normal of (1,0,0) gives a dot product of 0 and
                // passes, while (0,0,1) gives 1 and is refused.
                return false;
            }

            // Skip(Count - 3) keeps the last three picks, or all of them when there are fewer;
            // Reverse puts the newest first, so picks [A,B,C,D] become [D,C,B].
            List<ConstraintTarget> pickedTargets = this.composer.GetPickedTargets(this.model.ShapeTargets);
            ConstraintTarget[] backwardsTargetsExInitialEdge = pickedTargets.Skip(pickedTargets.Count - 3)
                .Reverse()
                .ToArray();

            // do not allow selecting previous targets
            if (backwardsTargetsExInitialEdge.Length > 0)
            {
                if (backwardsTargetsExInitialEdge.Contains(
                    newTarget, new ConstraintTarget.Comparer()))
                {
                    // Equality uses ConstraintTarget.Comparer, so the same rebar handle or the
                    // same face stable representation counts as a repeat.
                    return false;
                }

                // do not allow selecting parallel targets
                if (backwardsTargetsExInitialEdge.Length > 0)
                {
                    // Only the newest pick is tested: a normal equal or opposite to its normal is
                    // refused.
                    if (newTarget.Normal.IsAlmostEqualTo(backwardsTargetsExInitialEdge[0].Normal) ||
                        newTarget.Normal.IsAlmostEqualTo(backwardsTargetsExInitialEdge[0].Normal.Negate()))
                    {
                        return false;
                    }
                }
            }

            // check if we can distribute rebars and solve shape once we pick this new target
            ConstrainedRebarModel copy = new ConstrainedRebarModel(this.model);
            // The candidate is appended to the copy at the finish end, as the composer would add
            // it.
            this.composer.AddFinish(copy, newTarget);

            // Solving and distribution are only tried once the copy has at least MinTargetCount
            // targets and all of them pass AreAllShapeTargetsInAngle; before that the candidate is
            // accepted.
            if (copy.ShapeTargets.Count >= this.composer.MinTargetCount
                && copy.AreAllShapeTargetsInAngle())
            {
                if (!copy.CanSolveRebarShape())
                {
                    return false;
                }

                if (!this.distributor.CanDistribute(copy))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
