/*
 * Defines the abstract base for a plane that a constrained rebar shape is fitted to. Each target
 * has a normal, a host, a signed offset and a Plane, from which subclasses build a constrained bar
 * plane shifted by offset and clearance. Static factories turn a picked Reference into either a
 * host-face target or a rebar-handle target, or rebuild an existing target from its face reference
 * or rebar. The targets region walks a rebar's constraints manager to find the constraint on a
 * handle, following rebar-to-rebar constraints until a host face is reached. A nested comparer
 * defines target equality for membership checks.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;

namespace DalriVio.Core.ConstrainedRebar
{
    public abstract class ConstraintTarget
    {
        /// <summary>
        /// Shared switch behind IsToCover on face targets and UseClearBarSpacing on rebar targets;
        /// hook-related rebar targets turn it off in their constructors.
        /// </summary>
        public bool IsClearSpacing { get; set; } = true;


        public abstract XYZ Normal { get; }
        public Element Host { get; set; }
        /// <summary>
        /// Signed distance that both shown subclasses add along Normal when building the
        /// constrained bar plane.
        /// </summary>
        public double Offset { get; set; }
        public Plane Plane { get; protected set; }

        public abstract Plane GetConstrainedBarPlane(double clearOffset);
        /// <summary>
        /// Passes an unbound line through the point, running along the reversed normal, to
        /// IntersectionHelpers and returns its out value; the plane used is the constrained bar
        /// plane with zero extra clearance.
        /// </summary>
        public double GetOffset(XYZ point)
        {
            double offset;
            IntersectionHelpers.IntersectLineWithPlane(this.GetConstrainedBarPlane(0.0), Line
                .CreateUnbound(point, this.Normal.Negate()), out offset);

            return offset;
        }

        /// <summary>
        /// Creates a ConstraintTarget from the selection process
        /// </summary>
        /// <returns>Returns a ConstraintTarget</returns>
        internal static ConstraintTarget Create(Document doc, Reference reference)
        {
            // The stable representation is tokenized to read the instance unique id, which
            // identifies the picked element.
            TokenizedReference tokRef = TokenizedReference.Create(reference
                    .ConvertToStableRepresentation(doc));

            Element rebarOrHost = doc.GetElement(tokRef.InstanceUniqueId);

            // An id that resolves to no element gives null instead of a target.
            if (rebarOrHost == null)
            {
                return null;
            }

            // Rebar goes to CreateFromReference, which picks the subclass from the geometry index;
            // any other element is treated as a host with a face reference.
            if (rebarOrHost is Rebar rebar)
            {
                return ConstraintTargetRebar.CreateFromReference(doc, reference);
            }
            else // assume rebarOrHost is a host
            {
                return new ConstraintTargetFace(doc, reference);
            }
        }

        /// <summary>
        /// Builds a new target from the source's face reference or rebar instead of copying fields,
        /// so Offset and IsClearSpacing take the values the constructor sets, not those of the
        /// source.
        /// </summary>
        internal static ConstraintTarget Create(ConstraintTarget target)
        {
            if (target is ConstraintTargetFace faceTarget)
            {
                return new ConstraintTargetFace(target.Host.Document, faceTarget.Reference);
            }
            if (target is ConstraintTargetRebar rebarTarget)
            {
                Rebar rebar = rebarTarget.Rebar;
                if (rebarTarget is ConstraintTargetRebarRebarPlane)
                {
                    return new ConstraintTargetRebarRebarPlane(rebar);
                }
                if (rebarTarget is ConstraintTargetRebarStart)
                {
                    return new ConstraintTargetRebarStart(rebar);
                }
                if (rebarTarget is ConstraintTargetRebarEnd)
                {
                    return new ConstraintTargetRebarEnd(rebar);
                }
                if (rebarTarget is ConstraintTargetRebarEdge edgeTarget)
                {
                    return new ConstraintTargetRebarEdge(rebar, edgeTarget.Edge);
                }
                if (rebarTarget is ConstraintTargetRebarOutOfPlane)
                {
                    return new ConstraintTargetRebarOutOfPlane(rebar);
                }
                // Rebar target kinds not listed above, such as ConstraintTargetRebarBarBend and
                // ConstraintTargetRebarHookBend, reach this throw.
                throw new NotImplementedException();
            }

            // Any other type, and a null target, ends here.
            throw new ArgumentException("Invalid type of ConstraintTarget");
        }

        #region targets

        /// <summary>
        /// Tries to return the rebar's final target host face reference
        /// </summary>
        internal static Reference GetFinalTargetHostFaceReference(Rebar rebar,
            TargetRebarConstraintType targetType, int edgeNumber = -1)
        {
            // first find the constraint that constraints the rebar target that we want
            RebarConstraint currentConstraint = GetConstraintOnTarget(rebar, targetType, edgeNumber);

            // A handle with no current constraint gives null.
            if (currentConstraint == null)
            {
                return null;
            }

            // Host-face constraints return their face at once. A constraint to another rebar
            // recurses into that rebar with the target's constraint type, passing the edge number
            // only for Edge targets, so a chain rebar to rebar to face resolves to the final face.
            // Other constraint types give null.
            switch (currentConstraint.GetConstraintType())
            {
                case RebarConstraintType.FixedDistanceToHostFace:
                case RebarConstraintType.ToCover:
                    return currentConstraint.GetTargetHostFaceReference();
                case RebarConstraintType.ToOtherRebar:
                    Rebar targetRebar = currentConstraint.GetTargetElement() as Rebar;
                    return GetFinalTargetHostFaceReference(
                        targetRebar,
                        currentConstraint.GetTargetRebarConstraintType(),
                        currentConstraint.GetTargetRebarConstraintType() == TargetRebarConstraintType.Edge ?
                        currentConstraint.GetTargetRebarEdgeNumber() : -1);

                default:
                    return null;
            }
        }

        internal static RebarConstraint GetConstraintOnTarget(Rebar rebar,
            TargetRebarConstraintType targetRebarConstraintType,
            int edgeNumber = -1)
        {
            // Each target constraint type maps to the handle type of the same name; other types
            // throw.
            switch (targetRebarConstraintType)
            {
                case TargetRebarConstraintType.StartOfBar:
                    return GetCurrentConstraintOnHandle(rebar, RebarHandleType.StartOfBar);
                case TargetRebarConstraintType.EndOfBar:
                    return GetCurrentConstraintOnHandle(rebar, RebarHandleType.EndOfBar);
                case TargetRebarConstraintType.RebarPlane:
                    return GetCurrentConstraintOnHandle(rebar, RebarHandleType.RebarPlane);
                case TargetRebarConstraintType.OutOfPlaneExtent:
                    return GetCurrentConstraintOnHandle(rebar, RebarHandleType.OutOfPlaneExtent);
                case TargetRebarConstraintType.Edge:
                    return GetCurrentConstraintOnHandle(rebar, RebarHandleType.Edge, edgeNumber);
                default:
                    throw new System.NotImplementedException();
            }
        }

        internal static RebarConstraint GetCurrentConstraintOnHandle(
            Rebar rebar, RebarHandleType handleType, int edgeNumber = -1)
        {
            // A missing constraints manager throws instead of returning null.
            RebarConstraintsManager manager = rebar.GetRebarConstraintsManager()
                    ?? throw new Exception("GetRebarConstraintsManager() returned null");

            // Unlike GetHandle, a handle that cannot be found here throws rather than giving null.
            RebarConstrainedHandle handle = GetHandle(manager, handleType, edgeNumber);
            if (handle != null)
                return manager.GetCurrentConstraintOnHandle(handle);
            throw new Exception("Cannot find the given handle");
        }

        internal static RebarConstrainedHandle GetHandle(RebarConstraintsManager manager,
            RebarHandleType handleType, int edgeNumber = -1)
        {
            // Returns the first handle of the given type; for Edge handles the edge number must
            // also match, so the default of -1 only matches an edge handle numbered -1.
            foreach (RebarConstrainedHandle handle in manager.GetAllConstrainedHandles())
            {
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
            }

            // Null means no handle of that type, or no edge handle with that number, exists.
            return null;
        }

        #endregion targets

        #region comparer
        /// <summary>
        /// GetHashCode throws, so this comparer only serves Equals-based calls such as Contains,
        /// not hash sets or dictionary keys.
        /// </summary>
        internal class Comparer : IEqualityComparer<ConstraintTarget>
        {
            public bool Equals(ConstraintTarget x, ConstraintTarget y)
            {
                // Two rebar targets are equal only when they are on the same rebar and of the same
                // handle kind; two edge targets also need the same edge number.
                ConstraintTargetRebar xTargetRebar = x as ConstraintTargetRebar;
                if (xTargetRebar != null)
                {
                    ConstraintTargetRebar yTargetRebar = y as ConstraintTargetRebar;
                    if (yTargetRebar != null)
                    {
                        if (new ElementIdComparer().Equals(xTargetRebar.Rebar.Id, yTargetRebar.Rebar.Id))
                        {
                            // The condition is false when both targets are of the same non-edge
                            // kind, which gives true in the else branch.
                            if (!(x is ConstraintTargetRebarStart && y is ConstraintTargetRebarStart)
                                && !(x is ConstraintTargetRebarEnd && y is ConstraintTargetRebarEnd)
                                && !(x is ConstraintTargetRebarRebarPlane && y is ConstraintTargetRebarRebarPlane)
                                && !(x is ConstraintTargetRebarOutOfPlane && y is ConstraintTargetRebarOutOfPlane))
                            {
                                if (x is ConstraintTargetRebarEdge xTargetRebarEdge
                                    && y is ConstraintTargetRebarEdge yTargetRebarEdge)
                                {
                                    return xTargetRebarEdge.Edge == yTargetRebarEdge.Edge;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                return true;
                            }
                        }

                        // Rebar targets on different rebar are never equal.
                        return false;
                    }
                }

                // A rebar x with a face y falls through to here, where the face cast of x is null,
                // so the result is false.
                ConstraintTargetFace xTargetFace = x as ConstraintTargetFace;
                if (xTargetFace != null)
                {
                    ConstraintTargetFace yTargetFace = y as ConstraintTargetFace;
                    if (yTargetFace != null)
                    {
                        // Face targets are equal when their stable reference strings match.
                        return xTargetFace.StableRep == yTargetFace.StableRep;
                    }
                }

                return false;
            }

            public int GetHashCode(ConstraintTarget obj)
            {
                throw new NotImplementedException();
            }
        }
        #endregion comparer
    }
}
