/*
 * Concrete targets on existing rebar, one subclass per handle kind: rebar plane, start, end, edge,
 * out-of-plane extent, bar bend and hook bend. The base constructor reads the rebar's style, host,
 * bend data, distribution direction and length, and its centerline curves split into lines and
 * arcs with hook curves dropped. Each subclass then builds Plane from those lists.
 * GetConstrainedBarPlane moves that plane along its normal by Offset plus, when clear spacing is
 * on, the subclass's OwnClearSpacing and the requested clearance. HostGeomData collects a host's
 * exposed planar faces as face targets and the nearby elements found through end joins,
 * foundations and joined geometry.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using System;
using System.Collections.Generic;
using System.Linq;

namespace DalriVio.Core.ConstrainedRebar
{
    internal abstract class ConstraintTargetRebar : ConstraintTarget
    {
        /// <summary>
        /// For a Single layout this is the shape normal and distrLength stays 0; otherwise it
        /// points to the side the bars lie on and distrLength is the array length.
        /// </summary>
        protected readonly XYZ distrDir;
        protected readonly double distrLength;
        protected readonly IList<Curve> curves;
        protected readonly List<Line> lines;
        protected readonly List<Arc> arcs;

        protected ConstraintTargetRebar(Rebar rebar, TargetRebarConstraintType type)
        {
            this.Rebar = rebar;
            this.Type = type;

            this.Style = (this.Rebar.Document.GetElement(rebar.GetShapeId()) as RebarShape).RebarStyle;
            this.Host = this.Rebar.Document.GetElement(rebar.GetHostId());
            this.BendData = rebar.GetBendData();

            RebarShapeDrivenAccessor rebarShapeDrivenAccessor = this.Rebar.GetShapeDrivenAccessor();
            if (rebar.LayoutRule == RebarLayoutRule.Single)
            {
                this.distrDir = rebarShapeDrivenAccessor.Normal;
            }
            else
            {
                this.distrDir = rebarShapeDrivenAccessor.BarsOnNormalSide ?
                    rebarShapeDrivenAccessor.Normal : rebarShapeDrivenAccessor.Normal.Negate();
                this.distrLength = rebarShapeDrivenAccessor.ArrayLength;
            }

            // Hooks are not suppressed in this call and curves are taken for bar position 0, so
            // hook curves appear in the lists and are removed below.
            this.curves = this.Rebar.GetCenterlineCurves(
                false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
            this.lines = this.curves.OfType<Line>().ToList();
            this.arcs = this.curves.OfType<Arc>().ToList();

            // first curve is Arc when Start hook is present on rebar
            if (this.Rebar.GetHookTypeId(0) != ElementId.InvalidElementId)
            {
                // Drops the first entry of each list, so edge numbers used by the subclasses count
                // from the first line after the start hook.
                this.lines.RemoveAt(0);
                this.arcs.RemoveAt(0);
            }

            // last curve is Arc when End hook is present on rebar
            if (this.Rebar.GetHookTypeId(1) != ElementId.InvalidElementId)
            {
                // Drops the last entry of each list for the end hook in the same way.
                this.lines.RemoveAt(this.lines.Count - 1);
                this.arcs.RemoveAt(this.arcs.Count - 1);
            }
        }

        public bool UseClearBarSpacing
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
        public Rebar Rebar { get; }
        public TargetRebarConstraintType Type { get; }
        public RebarStyle Style { get; }
        public RebarBendData BendData { get; }
        /// <summary>
        /// Defaults to 0; edge, out-of-plane and rebar-plane targets override it with half the bar
        /// model diameter, with a sign that depends on the kind.
        /// </summary>
        public virtual double OwnClearSpacing { get; }
        public override XYZ Normal => this.Plane.Normal;

        public override Plane GetConstrainedBarPlane(double clearOffset)
        {
            // Example: Offset 0, clear spacing on, OwnClearSpacing 0.01 and clearOffset 0.02 move
            // the plane 0.03 along Normal; with clear spacing off only Offset counts.
            double offset = this.Offset + (this.UseClearBarSpacing ? this.OwnClearSpacing + clearOffset : 0.0);
            // The basis vectors are kept, so only the origin moves.
            return Plane.CreateByOriginAndBasis(this.Plane.Origin + this.Normal * offset,
                this.Plane.XVec, this.Plane.YVec);
        }

        /// <summary>
        /// Creates a rebar geometry target from reference
        /// </summary>
        /// <returns>A ConstraintTargetRebar</returns>
        public static ConstraintTargetRebar CreateFromReference(Document doc, Reference reference)
        {
            Rebar rebar = doc.GetElement(reference) as Rebar
                ?? throw new Exception("The element behind the reference is not Rebar");
            // The geometry index comes from the stable representation; -1 and indices that are not
            // targets both throw.
            int geomObjIndex = TokenizedReference.Create(reference.ConvertToStableRepresentation(doc))
                .GeometryObjectIndex;

            if (geomObjIndex == -1)
            {
                throw new Exception("Error construting the RebarGeomObjIdParser");
            }

            if (!RebarGeomObjIdMapper.IsTarget(geomObjIndex))
            {
                throw new Exception("The RebarGeomObjIdParser is not target");
            }

            // Each target type maps to one subclass, and edge targets take their edge number from
            // the index; any other type throws.
            switch (RebarGeomObjIdMapper.GetTargetType(geomObjIndex))
            {
                case TargetRebarConstraintType.RebarPlane:
                    return new ConstraintTargetRebarRebarPlane(rebar);
                case TargetRebarConstraintType.StartOfBar:
                    return new ConstraintTargetRebarStart(rebar);
                case TargetRebarConstraintType.EndOfBar:
                    return new ConstraintTargetRebarEnd(rebar);
                case TargetRebarConstraintType.Edge:
                    return new ConstraintTargetRebarEdge(rebar, RebarGeomObjIdMapper.ToEdgeNumber(geomObjIndex));
                case TargetRebarConstraintType.OutOfPlaneExtent:
                    return new ConstraintTargetRebarOutOfPlane(rebar);
                default:
                    throw new NotImplementedException();
            }
        }
    }

    internal class ConstraintTargetRebarBarBend : ConstraintTargetRebar
    {
        public ConstraintTargetRebarBarBend(Rebar rebar, int edge, int edgeParam)
            : base(rebar, TargetRebarConstraintType.BarBend)
        {
            // Bend targets never use clear spacing.
            this.UseClearBarSpacing = false;
            this.Edge = edge;
            this.Bend = edge + edgeParam;
            XYZ pickedPoint = this.arcs[this.Bend - 1].GetEndPoint(1 - edgeParam);
            // The plane normal runs along the edge's line direction.
            XYZ norm = this.lines[this.Edge].Direction;

            this.Plane = Plane.CreateByNormalAndOrigin(norm, pickedPoint);
        }

        public int Edge { get; }
        public int Bend { get; }
    }

    internal class ConstraintTargetRebarEdge : ConstraintTargetRebar
    {
        public ConstraintTargetRebarEdge(Rebar rebar, int edge)
            : base(rebar, TargetRebarConstraintType.Edge)
        {
            this.Edge = edge;
            this.Line = this.lines[this.Edge];
            XYZ norm;

            // A single straight bar has no arcs, so the normal comes from the nearest host face
            // or, failing that, from the line direction crossed with the distribution direction.
            if (this.lines.Count == 1)
            {
                norm = this.GetClosestHostFaceNormal();
                if (norm == null)
                {
                    norm = this.lines[this.Edge].Direction.CrossProduct(this.distrDir);
                }
            }
            else
            {
                if (this.Edge == 0)
                {
                    // At a first edge, the vector from the arc centre to the arc start is
                    // perpendicular to the line where they meet and points to the outside of the
                    // bend.
                    norm = (this.arcs[0].GetEndPoint(0) - this.arcs[0].Center).Normalize();
                }
                else if (this.Edge == this.lines.Count - 1)
                {
                    // The last edge uses the end point of the last arc in the same way.
                    norm = (this.arcs[this.arcs.Count - 1].GetEndPoint(1) - this.arcs[this.arcs.Count - 1].Center)
                        .Normalize();
                }
                else
                {
                    XYZ dir0 = (this.arcs[this.Edge - 1].GetEndPoint(1) - this.arcs[this.Edge - 1].Center)
                            .Normalize();
                    XYZ dir1 = (this.arcs[this.Edge].GetEndPoint(0) - this.arcs[this.Edge].Center).Normalize();
                    // When the bends on both sides open the same way, their shared outward
                    // direction is used; otherwise the closest host face decides.
                    if (dir0.IsAlmostEqualTo(dir1))
                    {
                        norm = dir0;
                    }
                    else
                    {
                        // choose closest host face
                        norm = this.GetClosestHostFaceNormal();
                        if (norm == null)
                        {
                            norm = this.lines[this.Edge].Direction.CrossProduct(this.distrDir);
                        }
                    }
                }
            }

            this.Plane = Plane.CreateByNormalAndOrigin(norm, this.lines[this.Edge].Origin);
        }

        public int Edge { get; }
        public Line Line { get; }
        /// <summary>
        /// With clear spacing on, the plane moves half a bar diameter against Normal: a 0.04
        /// diameter gives -0.02 plus clearOffset.
        /// </summary>
        public override double OwnClearSpacing => -this.BendData.BarModelDiameter / 2.0;

        private XYZ GetClosestHostFaceNormal()
        {
            RebarConstraintsManager manager = this.Rebar.GetRebarConstraintsManager();
            RebarConstrainedHandle handle = GetHandle(manager, RebarHandleType.Edge, this.Edge);

            // Only fixed-distance-to-face candidates closer than 1.0 internal unit are considered;
            // the nearest one wins.
            double minDistance = 1.0;
            RebarConstraint rebarConstraint = null;
            foreach (RebarConstraint rebarConstraintCandidate in
                manager.GetConstraintCandidatesForHandle(handle, this.Host.Id))
            {
                if (rebarConstraintCandidate.IsFixedDistanceToHostFace() &&
                    Math.Abs(rebarConstraintCandidate.GetDistanceToTargetHostFace()) < minDistance)
                {
                    rebarConstraint = rebarConstraintCandidate;
                    minDistance = Math.Abs(rebarConstraintCandidate.GetDistanceToTargetHostFace());
                }
            }

            if (rebarConstraint == null)
            {
                return null;
            }

            // An identity transform is passed in, and the face normal is mapped through it;
            // non-planar target faces give null.
            Transform rebarTransform = Transform.Identity;
            GeometryObject hostFace = rebarConstraint.GetTargetHostFaceAndTransform(0, rebarTransform);
            if (hostFace is PlanarFace hostPlanarFace)
            {
                return rebarTransform.OfVector(hostPlanarFace.FaceNormal);
            }

            return null;
        }
    }

    internal class ConstraintTargetRebarEnd : ConstraintTargetRebar
    {
        internal ConstraintTargetRebarEnd(Rebar rebar)
            : base(rebar, TargetRebarConstraintType.EndOfBar)
        {
            // The plane sits at the end of the last line, with its normal pointing back along the
            // bar.
            XYZ p0 = this.lines[this.lines.Count - 1].GetEndPoint(1);
            XYZ dir = this.lines[this.lines.Count - 1].Direction.Negate();

            // if there's a hook, calculate the new end point
            if (this.BendData.HookAngle1 > 0)
            {
                this.UseClearBarSpacing = false;
                // The hook angle is in degrees, converted as angle × 2π/360, and the half angle is
                // capped at 45°. Radius 0.05 and diameter 0.02 give 0.07 × tan 45° = 0.07 for a
                // 90° hook, and about 0.07 × 0.268 ≈ 0.019 for a 30° hook.
                this.Offset = (this.BendData.HookBendRadius + this.BendData.BarModelDiameter) *
                    Math.Tan(Math.Min(0.5 * this.BendData.HookAngle1, 45.0) * 2.0 * Math.PI / 360.0);
                // The origin moves forward past the bar end by Offset. While Offset keeps this
                // value, GetConstrainedBarPlane shifts back by the same amount along Normal.
                p0 -= dir * this.Offset;
            }

            this.Plane = Plane.CreateByNormalAndOrigin(dir, p0);
        }
    }

    internal class ConstraintTargetRebarHookBend : ConstraintTargetRebar
    {
        public ConstraintTargetRebarHookBend(Rebar rebar, int hookNum)
            : base(rebar, TargetRebarConstraintType.HookBend)
        {
            this.HookNumber = hookNum;
            this.UseClearBarSpacing = false;

            // Hook number 0 uses the first line and its start point, and any other number uses the
            // last line. The end-point index equals the hook number, so only 0 and 1 are usable.
            // Negating the direction for the end makes both normals point into the bar.
            Line hookLine = hookNum == 0 ? this.lines[0] : this.lines[this.lines.Count - 1];
            XYZ dir = hookLine.Direction.Multiply(hookNum == 0 ? 1.0 : -1.0);
            this.Plane = Plane.CreateByNormalAndOrigin(dir, hookLine.GetEndPoint(hookNum));
        }

        public int HookNumber { get; }
    }

    internal class ConstraintTargetRebarOutOfPlane : ConstraintTargetRebar
    {
        public ConstraintTargetRebarOutOfPlane(Rebar rebar)
            : base(rebar, TargetRebarConstraintType.OutOfPlaneExtent)
        {
            // The plane lies distrLength along the distribution direction from the first line's
            // origin, at the far bar of the set; for a Single layout distrLength is 0 and the
            // plane passes through the bar itself.
            this.Plane = Plane.CreateByNormalAndOrigin(this.distrDir,
                this.lines[0].Origin + this.distrDir * this.distrLength);
        }

        public override double OwnClearSpacing => this.BendData.BarModelDiameter / 2.0;
    }

    /// <summary>
    /// ConstraintTargetRebarRebarPlane
    /// </summary>
    
    internal class ConstraintTargetRebarRebarPlane : ConstraintTargetRebar
    {
        internal ConstraintTargetRebarRebarPlane(Rebar rebar) :
            base(rebar, TargetRebarConstraintType.RebarPlane)
        {
            // The normal points opposite the distribution direction, so it faces away from the
            // other bars in the set.
            Plane = Plane.CreateByNormalAndOrigin(distrDir.Negate(), lines[0].Origin);
        }
        public override double OwnClearSpacing => BendData.BarModelDiameter / 2;
    }

    internal class ConstraintTargetRebarStart : ConstraintTargetRebar
    {
        internal ConstraintTargetRebarStart(Rebar rebar) :
            base(rebar, TargetRebarConstraintType.StartOfBar)
        {
            XYZ start = lines[0].GetEndPoint(0);
            XYZ dir = lines[0].Direction;
            if (BendData.HookAngle0 > 0)
            {
                // Maintain Clear Bar Spacing shall always be disabled for hooks.
                UseClearBarSpacing = false;

                // For those hooks with a hook angle below 45, their extensions are measured from the start point of the hook.
                // For the other hooks, the hook extensions are measured from the apex of the hook path.
                Offset = (BendData.HookBendRadius + BendData.BarModelDiameter) *
                         Math.Tan(Math.Min(0.5 * BendData.HookAngle0, 45) *
                                  Math.PI / 180);
                // Same hook extension rule as the end target, but dir follows the bar, so
                // subtracting it moves the origin back past the start.
                start -= dir * Offset;
            }
            Plane = Plane.CreateByNormalAndOrigin(dir, start);
        }
    }

    internal class HostGeomData
    {
        internal IEnumerable<ConstraintTargetFace> Targets { get; }
        internal List<Element> ConcealingElements { get; }
        public HostGeomData(Element host)
        {
            // These defaults are replaced below; Targets gets a new sequence and
            // ConcealingElements is filled in place.
            Targets = Array.Empty<ConstraintTargetFace>();
            ConcealingElements = new List<Element>();
            IList<Reference> exposedFaces = RebarHostData.GetRebarHostData(host).GetExposedFaces();
            // Select and Where are deferred, so each enumeration of Targets builds new face
            // targets and drops faces that are not planar.
            Targets = exposedFaces.Select(x => new ConstraintTargetFace(host.Document, x)).Where(x => x.PlanarFace != null)!;
            // Join checks run only for hosts placed by a curve; other hosts only go through the
            // foundation and joined-geometry steps below.
            if (host.Location is LocationCurve lcHost)
            {
                List<int> joins = new List<int>();
                if (host is Wall wall)
                {
                    // Ends 0 and 1 are kept only where the wall allows joins there.
                    for (int i = 0; i < 2; i++)
                    {
                        if (WallUtils.IsWallJoinAllowedAtEnd(wall, i))
                        {
                            joins.Add(i);
                        }
                    }

                    // Structural foundations that depend on the wall are listed as well.
                    foreach (ElementId joinedId in wall.GetDependentElements(new ElementCategoryFilter(BuiltInCategory.OST_StructuralFoundation)))
                    {
                        ConcealingElements.Add(host.Document.GetElement(joinedId));
                    }
                }
                else if (host is FamilyInstance fi && fi.Category.Id.AreEqual(new ElementId(BuiltInCategory.OST_StructuralFraming)) && fi.StructuralMaterialType == StructuralMaterialType.Concrete)
                {
                    // Only concrete structural framing gets end joins; other curve-based hosts add
                    // none.
                    for (int i = 0; i < 2; i++)
                    {
                        if (StructuralFramingUtils.IsJoinAllowedAtEnd(fi, i))
                        {
                            joins.Add(i);
                        }
                    }
                }

                foreach (int end in joins)
                {
                    // Elements at each allowed join end are added, skipping the host itself and
                    // elements already listed.
                    foreach (Element element in lcHost.get_ElementsAtJoin(end))
                    {
                        if (!element.Id.AreEqual(host.Id) && !ConcealingElements.Contains(element))
                        {
                            ConcealingElements.Add(element);
                        }
                    }
                }
            }
            // A wall foundation also lists the wall it supports, unless that wall is already
            // present.
            if (host is WallFoundation wallFoundation && !ConcealingElements.Any(x => x.Id.AreEqual(wallFoundation.WallId)))
            {
                ConcealingElements.Add(host.Document.GetElement(wallFoundation.WallId));
            }
            // Joined-geometry ids not yet listed are resolved to elements, and only valid rebar
            // hosts are added; the earlier steps do not apply this host filter.
            ConcealingElements.AddRange(JoinGeometryUtils.GetJoinedElements(host.Document, host).Where(x => !ConcealingElements.Any(y => y.Id.AreEqual(x))).Select(host.Document.GetElement).Where(RebarHostData.IsValidHost).ToList());
        }
    }
}
