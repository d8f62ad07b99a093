/*
 * Builds a Revit shape-driven rebar set from an ordered list of shape constraint targets, then
 * ties the rebar's handles to those targets. The caller first fills the distribution targets,
 * either from an edge of an existing rebar or from faces that share edges. It then calls
 * CalculateBendVertices, which intersects the rebar plane with consecutive target planes.
 * CalculateShape turns those vertices into segment lines, end targets and hook orientations.
 * Create makes the rebar and its layout inside a transaction. Constrain last maps each handle to
 * its target. The methods share state through the private lists and through RebarPlane and
 * DistrLength, so this call order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DalriVio.RevitUtils;
using DalriVio.ViewModels;

namespace DalriVio.Core
{
    public class ConstrainedRebarFactory
    {

        public RebarData RebarData { get; }
        /// <summary>
        /// Plane the bars lie in. Its normal is the distribution direction and is passed to
        /// CreateFromCurves. Other methods here may replace it, flip it or derive it from
        /// DistrTargets[0].
        /// </summary>
        public Plane RebarPlane { get; private set; }
        /// <summary>
        /// Distance along RebarPlane.Normal over which the bars are spread. Only the fixed number,
        /// maximum spacing and minimum clear spacing layouts pass it to Revit.
        /// </summary>
        public double DistrLength { get; private set; }
        /// <summary>
        /// Ordered targets whose consecutive pairs meet at the bends. n targets give n-1 bend
        /// vertices.
        /// </summary>
        public IList<ConstraintTarget> ShapeTargets { get; set; }
        /// <summary>
        /// Slot 0 bounds the start of the distribution and drives the RebarPlane handle. Slot 1
        /// bounds the far end and drives the OutOfPlaneExtent handle. Either slot may be null, and
        /// ConstrainTo then skips that handle.
        /// </summary>
        public IList<ConstraintTarget> DistrTargets { get; set; }

        /// <summary>
        /// Bar-centre corner points in RebarPlane, one per adjacent pair of shape targets.
        /// CalculateShape later moves the end points or adds points to them.
        /// </summary>
        private List<XYZ> vertices;

        /// <summary>
        /// Bar centre lines in shape order, as handed to Rebar.CreateFromCurves.
        /// </summary>
        private List<Line> segmentLines;
        /// <summary>
        /// Parallel to segmentLines, so index k is the target for Revit edge number k once
        /// Constrain has corrected for reversal.
        /// </summary>
        private List<ConstraintTarget> segmentTargets;
        /// <summary>
        /// Slot 0 is the target for the start-of-bar handle, slot 1 for the end-of-bar handle.
        /// </summary>
        private List<ConstraintTarget> endTargets;
        private RebarHookOrientation[] hookOrientations;

        /// <summary>
        /// Set by Constrain when Revit ordered the created shape opposite to segmentLines.
        /// </summary>
        private bool isShapeReversed;
        public Rebar Rebar { get; private set; }
        public Element Host { get; private set; }


        /// <summary>
        /// RebarPlane may be passed as null. CalculateBendVertices then derives it from
        /// DistrTargets[0].
        /// </summary>
        public ConstrainedRebarFactory(RebarData rebarData, Element host, Plane plane, double distrLength,
            IList<ConstraintTarget> shapeTargets, IList<ConstraintTarget> distrTargets)
        {
            RebarData = rebarData;

            Host = host;

            RebarPlane = plane;
            DistrLength = distrLength;

            ShapeTargets = shapeTargets;
            DistrTargets = distrTargets;
        }

        /// <summary>
        /// Spreads the new bars along edge EdgeNumber of an existing rebar. It sets RebarPlane at
        /// the start bend or end, measures DistrLength to the far bend or end, and fills both
        /// DistrTargets slots. It can also change the IsFlipped, UserOffset and UseClearBarSpacing
        /// values of edgeTarget.
        /// </summary>
        public void DistributeAlongRebarEdgeTarget(ConstraintTargetToRebar edgeTarget, bool useLongest)
        {
            // Replaces any earlier targets. Slot 1 stays null for the Single and NumberWithSpacing
            // layouts because the code below never fills it for them.
            DistrTargets = new ConstraintTarget[2];

            var rebarTarget = edgeTarget.Rebar;
            var rebarStyle = (rebarTarget.Document.GetElement(rebarTarget.GetShapeId()) as RebarShape).RebarStyle;
            // Number of straight driving curves of the host bar. It tells whether edge i is the
            // last segment, which ends in the end-1 hook or bar end.
            var shapeSegmentCount = rebarTarget.GetShapeDrivenAccessor().ComputeDrivingCurves().OfType<Line>().Count();

            var i = edgeTarget.EdgeNumber;
            // Half the new bar's diameter, used to shift target planes to the new bar's centre.
            var lineWidthOffset = RebarData.Bar.Type.BarModelDiameter / 2;

            // A first edge with no start hook begins at the plain bar end 0, so the distribution
            // starts at that end with clear spacing.
            if (i == 0 && edgeTarget.BendData.HookAngle0 == 0)
            {
                var end0 = ConstraintTargetToRebar.CreateEnd(rebarTarget, 0);
                RebarPlane = end0.GetPlane(0, lineWidthOffset);

                end0.UseClearBarSpacing = true;
                DistrTargets[0] = end0;
            }
            else
            {
                // Otherwise the distribution starts at a bend: the start hook bend for edge 0, or
                // the bar bend at edge i. The final argument is 1 only for the Single layout.
                var bend0 = i == 0 ?
                    ConstraintTargetToRebar.CreateHookBend(rebarTarget, 0, 0)
                    :
                    ConstraintTargetToRebar.CreateBarBend(rebarTarget, i, i, RebarData.Layout.Rule == RebarLayoutRule.Single ? 1 : 0);
                RebarPlane = bend0.GetPlane(lineWidthOffset, 0);

                // Toggles IsFlipped unless the edge's cover normal points against the bend plane's
                // Y vector. With a dot product of -0.3 the flag is kept; with 0 or more it is
                // inverted.
                edgeTarget.IsFlipped = (edgeTarget.CoverNormal.DotProduct(bend0.RefPlane.YVec) < 0)
                    ? edgeTarget.IsFlipped
                    : !edgeTarget.IsFlipped;

                // Point moved off the plane origin by the host bar radius plus the new bar radius
                // along YVec, where the two bar centres sit side by side at the bend.
                var extraOffset = RebarPlane.Origin +
                                  RebarPlane.YVec * (bend0.BendData.BarModelDiameter / 2 + lineWidthOffset);

                // Stirrups and ties are constrained to the bend itself. Other styles use the end
                // or the neighbouring segment.
                if (rebarStyle == RebarStyle.StirrupTie)
                {
                    DistrTargets[0] = bend0;
                }
                else if (i == 0)
                {
                    // For a hooked start, the bar end is used instead, held off by the hook bend
                    // radius plus one host bar diameter.
                    DistrTargets[0] = ConstraintTargetToRebar.CreateEnd(rebarTarget, 0);
                    DistrTargets[0].UserOffset = bend0.BendData.HookBendRadius + bend0.BendData.BarModelDiameter;
                }
                else
                {
                    // The previous segment is used only if it is perpendicular to the edge,
                    // meaning the dot product of the Y vectors is near 0. Otherwise slot 0 stays
                    // null.
                    var segment0 = ConstraintTargetToRebar.CreateEdge(rebarTarget, i - 1);
                    if (RevitDBExtensions.IsAlmostEqual(segment0.GetPlane(0,0).YVec.DotProduct(edgeTarget.GetPlane(0,0).YVec), 0))
                    {
                        DistrTargets[0] = segment0;
                        DistrTargets[0].UserOffset = segment0.GetOffset(extraOffset);
                    }
                }

                // A single bar is placed by an explicit centre distance to extraOffset, not by
                // clear spacing.
                if (RebarData.Layout.Rule == RebarLayoutRule.Single)
                {
                    edgeTarget.UseClearBarSpacing = false;
                    edgeTarget.UserOffset = edgeTarget.GetOffset(extraOffset);
                }
            }

            // Only layouts that spread bars over a length need the far-end target and DistrLength.
            if (RebarData.Layout.Rule != RebarLayoutRule.Single
                && RebarData.Layout.Rule != RebarLayoutRule.NumberWithSpacing)
            {
                // Last edge with no end hook: the distribution runs to plain bar end 1.
                // DistrLength is the parameter where the normal line through the plane origin
                // meets that end's plane. If the two are parallel, the parameter comes back as 0.
                if (i == shapeSegmentCount - 1 && edgeTarget.BendData.HookAngle1 == 0)
                {
                    var end1 = ConstraintTargetToRebar.CreateEnd(rebarTarget, 1);
                    IntersectLineWithPlane(end1.GetPlane(0, lineWidthOffset),
                        Line.CreateUnbound(RebarPlane.Origin, RebarPlane.Normal), out var lp1);
                    DistrLength = lp1;
                    end1.UseClearBarSpacing = true;
                    DistrTargets[1] = end1;
                    return;
                }

                // Far bound at a bend, mirroring the start-side choice: the end hook bend on the
                // last edge, otherwise the bar bend at edge i+1.
                var bend1 = i == shapeSegmentCount - 1 ?
                    ConstraintTargetToRebar.CreateHookBend(rebarTarget, 1, 0)
                    :
                    ConstraintTargetToRebar.CreateBarBend(rebarTarget, i, i + 1, RebarData.Layout.Rule == RebarLayoutRule.Single ? 1 : 0);

                IntersectLineWithPlane(bend1.GetPlane(lineWidthOffset, 0),
                    Line.CreateUnbound(RebarPlane.Origin, RebarPlane.Normal), out var lp);
                DistrLength = lp;

                if (rebarStyle == RebarStyle.StirrupTie)
                {
                    DistrTargets[1] = bend1;
                    return;
                }

                // Hooked far end: constrain to bar end 1, held off by the hook bend radius plus
                // one host bar diameter.
                if (i == shapeSegmentCount - 1)
                {
                    DistrTargets[1] = ConstraintTargetToRebar.CreateEnd(rebarTarget, 1);
                    DistrTargets[1].UserOffset = bend1.BendData.HookBendRadius + bend1.BendData.BarModelDiameter;
                    return;
                }

                // The next segment is used only when it is perpendicular to the edge. Its offset
                // is measured at the far end of the distribution line, at Origin + Normal *
                // DistrLength.
                var segment1 = ConstraintTargetToRebar.CreateEdge(rebarTarget, i + 1);
                if (RevitDBExtensions.IsAlmostEqual(segment1.GetPlane(0, 0).YVec.DotProduct(edgeTarget.GetPlane(0, 0).YVec), 0))
                {
                    DistrTargets[1] = segment1;
                    DistrTargets[1].UserOffset += segment1.GetOffset(RebarPlane.Origin + RebarPlane.Normal * DistrLength);
                }

            }
        }

        /// <summary>
        /// Looks for edges shared by consecutive face targets and keeps the longest or the
        /// shortest. At each end of that edge it then picks a bounding face from the hosts and the
        /// elements joined to them. DistrTargets slots are null where nothing is found, and
        /// DistrLength is not changed here.
        /// </summary>
        public void SetDistributionTargetsUsingCommonFaceEdges(IList<ConstraintTargetToFace> targets, bool useLongest)
        {
            DistrTargets = new ConstraintTarget[2];

            // The targets list must not be empty: FirstOrDefault then yields null and reading Host
            // throws.
            var doc = targets.FirstOrDefault().Host.Element.Document;

            var edges = new List<Edge>();

            for (int i = 0; i < targets.Count - 1; i++)
            {
                edges.AddRange(targets[i].GetCommonEdges(targets[i + 1]));
            }

            // With no shared edges, both slots stay null.
            if (edges.Count == 0)
            {
                return;
            }

            // On equal lengths the later edge in the list wins, because the comparison is strict.
            // For lengths 2, 5 and 5 with useLongest, the third edge is kept.
            var bestEdge = (useLongest
                ? edges.Aggregate((i1, i2) => i1.ApproximateLength > i2.ApproximateLength ? i1 : i2)
                : edges.Aggregate((i1, i2) => i1.ApproximateLength < i2.ApproximateLength ? i1 : i2)).AsCurve() as Line;

            // Hosts made unique by element id, keeping the first occurrence.
            var candidateHosts = targets.Select(x => x.Host.Element)
                .GroupBy(x => x.Id, x => x).Select(x => x.First()).ToList();

            // Elements connected through Join Geometry. Wall and framing end joins are gathered
            // separately below.
            var candidateHostsJoinedIds = candidateHosts.SelectMany(x => JoinGeometryUtils.GetJoinedElements(doc, x));

            var candidateHostsJoinedElements = new List<Element>();
            foreach (var el in candidateHosts)
            {
                // Only walls and concrete structural framing are checked for end joins, at end 0
                // and end 1 where the element allows a join.
                var isWall = el as Wall != null;
                var isFraming = (el as FamilyInstance)?.Category.Id == new ElementId(BuiltInCategory.OST_StructuralFraming) &&
                                                          ((FamilyInstance)el).StructuralMaterialType == StructuralMaterialType.Concrete;
                if (isWall || isFraming)
                {
                    var locCurve = el.Location as LocationCurve;
                    for (int i = 0; i < 2; i++)
                    {
                        var isCandidate = (isWall && WallUtils.IsWallJoinAllowedAtEnd((Wall)el, i)) ||
                                          (isFraming && StructuralFramingUtils.IsJoinAllowedAtEnd((FamilyInstance)el, i));
                        if (!isCandidate) continue;

                        var joinedElements = locCurve.get_ElementsAtJoin(i);
                        if (joinedElements.IsEmpty) continue;
                        foreach (Element compEl in joinedElements)
                        {
                            candidateHostsJoinedElements.Add(compEl);
                        }
                    }
                }
            }

            var all = candidateHosts.Concat(candidateHostsJoinedElements).Concat(candidateHostsJoinedIds.Select(x => doc.GetElement(x))).Distinct().ToList();

            // References are requested so that the faces found can later be used as constraint
            // references.
            var targetOptions = all.Select(x =>
                ConstraintTargetToFace.ProcessElement(x, new Options {ComputeReferences = true, IncludeNonVisibleObjects = false})).ToList()
                .SelectMany(x => x).ToList();

            // Faces parallel or antiparallel to any shape face are dropped, so only faces crossing
            // the bar's plane directions remain.
            var validTargetOptions = targetOptions.Where(x =>
                    !targets.Any(y => y.Face.FaceNormal.IsAlmostEqualTo(x.Face.FaceNormal) ||
                                      y.Face.FaceNormal.IsAlmostEqualTo(x.Face.FaceNormal.Negate())))
                .ToList();

            for (int i = 0; i < 2; i++)
            {
                var xyz = bestEdge.GetEndPoint(i);
                var subset = new List<ConstraintTargetToFace>();
                foreach (var target in validTargetOptions)
                {
                    var face = target.Face;
                    var plane = Plane.CreateByOriginAndBasis(
                        face.Origin,
                        face.XVector,
                        face.YVector);

                    // Projects the edge end point onto the face's plane. The face is kept if the
                    // point lies within vertex tolerance of the plane and its projected UV lies
                    // inside the face.
                    plane.Project(xyz, out var result, out var distance);
                    if (Math.Abs(distance) < doc.Application.VertexTolerance &&
                        face.IsInside(result))
                    {
                        subset.Add(target);
                    }
                }
                // Ranks faces by how closely their normal follows the edge direction. A normal
                // along the edge scores 1, a perpendicular one 0 and an opposite one -1.
                DistrTargets[i] = subset
                    .OrderByDescending(x => Math.Cos(x.Face.FaceNormal.AngleTo(bestEdge.Direction))).FirstOrDefault();
                // With no face at this end, the target stays empty.
                if (DistrTargets[i] != null)
                    DistrTargets[i].IsClearSpacing = true;
            }
        }

        /// <summary>
        /// Recomputes DistrLength by casting a line along RebarPlane.Normal from every bend vertex
        /// to DistrTargets[1]'s plane, shifted by minus half a bar diameter. It needs vertices from
        /// CalculateBendVertices and a non-null slot 1. It throws if any line is parallel to that
        /// plane or if the distances differ in sign.
        /// </summary>
        public void SetDistributionLengthUsingVertexProjections()
        {
            var lines = vertices.Select(x => Line.CreateUnbound(x, RebarPlane.Normal)).ToList();
            var plane = DistrTargets[1].GetPlane(-RebarData.Bar.Type.BarModelDiameter / 2, 0);
            var lengths = new List<double>();
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (!IntersectLineWithPlane(plane, line, out var lp))
                {
                    throw new Exception("One of the alternative distribution lines doesn't intersect with the out of plane extent.");
                }

                lengths.Add(lp);
                // lp is signed, so a negative value builds a line pointing back against the
                // normal. Its length is still positive.
                lines[i] = Line.CreateBound(line.Origin, line.Origin + line.Direction * lp);
            }

            if (!lengths.All(x => x > 0))
            {
                if (lengths.All(x => x < 0))
                {
                    // When every distance is negative, the target lies behind the plane, so the
                    // normal is reversed to make the distribution run toward it.
                    RebarPlane = Plane.CreateByNormalAndOrigin(RebarPlane.Normal.Negate(), RebarPlane.Origin);
                }
                else
                {
                    throw new Exception("The alternative distribution lines point in opposing directions");
                }
            }

            // Shortest absolute distance. For parameters -3 and -2.5 the normal is flipped and
            // DistrLength becomes 2.5.
            DistrLength = lines.Min(x => x.ApproximateLength);
        }

        /// <summary>
        /// Computes one bar-centre vertex for each consecutive pair of shape targets. Four targets
        /// give three vertices.
        /// </summary>
        public void CalculateBendVertices()
        {
            if (RebarPlane == null)
            {
                // Falls back to DistrTargets[0]'s plane, shifted by minus half a bar diameter, so
                // slot 0 must be set when no plane was given.
                RebarPlane = DistrTargets[0].GetPlane(-RebarData.Bar.Type.BarModelDiameter / 2, 0);
            }

            vertices = new List<XYZ>();

            for (int i = 0; i < ShapeTargets.Count - 1; i++)
            {
                vertices.Add(GetVertexAtThisAndNextPlane(i));
            }
        }

        /// <summary>
        /// Turns the bend vertices into segment lines and assigns targets to each segment and bar
        /// end, according to the end data. With 4 targets there are 3 vertices and 2 inner
        /// segments, for targets 1 and 2. Extra segments at both ends give 5 vertices and 4
        /// segments for targets 0 to 3. A loop gives 4 vertices and 4 segments. The cover branch
        /// needs at least one inner segment, so at least three shape targets.
        /// </summary>
        public void CalculateShape()
        {
            segmentLines = new List<Line>();
            segmentTargets = new List<ConstraintTarget>();

            endTargets = new List<ConstraintTarget>(2)
            {
                null, // [0] Start
                null  // [1] End
            };

            // Create Internal Segments
            for (int i = 0; i < ShapeTargets.Count - 2; i++)
            {
                segmentLines.Add(Line.CreateBound(vertices[i], vertices[i + 1]));
                segmentTargets.Add(ShapeTargets[i + 1]);
            }

            // Create Extra Segment or modify existing segments:
            if (RebarData.Ends is RebarEndsLoopData)
            {
                // A loop adds the corner where the last and first target planes meet.
                vertices.Add(GetLoopExtraVertex());

                // The closing segment from the loop corner to the first vertex goes first, so it
                // lies along the first target.
                segmentLines.Insert(0, Line.CreateBound(vertices.Last(), vertices.First()));
                segmentTargets.Insert(0, ShapeTargets.First());

                segmentLines.Add(Line.CreateBound(vertices[vertices.Count - 2], vertices.Last()));
                segmentTargets.Add(ShapeTargets.Last());

                // Both bar ends sit at the loop corner. The start is held by the last target and
                // the end by the first target.
                endTargets[0] = ShapeTargets.Last();
                endTargets[1] = ShapeTargets.First();
            }
            else
            {
                var rebarEnds = new List<RebarEndData> { RebarData.Ends.Start, RebarData.Ends.End };

                for (int i = 0; i < 2; i++)
                {
                    if (rebarEnds[i] is RebarEndExtraSegmentData extraData)
                    {
                        var newPoint = GetExtraSegmentEndVertex(i, extraData.Length);

                        // Start points are prepended and end points appended, so the list keeps
                        // the shape order.
                        vertices.Insert(i == 0 ? 0 : vertices.Count, newPoint);

                        segmentLines.Insert(i == 0 ? 0 : segmentLines.Count,
                            i == 0
                                ? Line.CreateBound(vertices[0], vertices[1])
                                : Line.CreateBound(vertices[vertices.Count - 2], vertices.Last()));

                        segmentTargets.Insert(i == 0 ? 0 : segmentTargets.Count,
                            i == 0 ? ShapeTargets.First() : ShapeTargets.Last());

                        // The end of an extra segment is held by the neighbouring target, the same
                        // one GetExtraSegmentEndVertex measures the segment along. Its offset is
                        // the distance from that target to the new point.
                        var extraConstraintTarget = ShapeTargets[i == 0 ? 1 : ShapeTargets.Count - 2];
                        endTargets[i] = ConstraintTarget.Create(extraConstraintTarget);
                        endTargets[i].IsClearSpacing = extraConstraintTarget.IsClearSpacing;
                        endTargets[i].UserOffset = extraConstraintTarget.GetOffset(newPoint);
                    }
                    else
                    {
                        // i * (Count - 1) selects index 0 for the start and the last index for the
                        // end. With 3 vertices and i = 1 the index is 2.
                        vertices[i * (vertices.Count - 1)] = GetToCoverEndVertex(i);

                        var segment = segmentLines[i * (segmentLines.Count - 1)];
                        // Rebuilds the first or last segment so that only its outer end moves to
                        // the cover point.
                        segmentLines[i * (segmentLines.Count - 1)] = Line.CreateBound(
                            i == 0 ? GetToCoverEndVertex(i) : segment.GetEndPoint(0),
                            i == 1 ? GetToCoverEndVertex(i) : segment.GetEndPoint(1));

                        endTargets[i] = i == 0 ? ShapeTargets.First() : ShapeTargets.Last();
                    }
                }
            }

            // The hook turns Left when the segment direction crossed with the plane normal points
            // along the end target's cover normal, and Right otherwise.
            hookOrientations = new RebarHookOrientation[2];

            // Determine the HookOrientation at each end
            for (int i = 0; i < 2; i++)
            {
                var lineDir = i == 0 ? segmentLines.First().Direction : segmentLines.Last().Direction;
                var norm = RebarPlane.Normal;
                var cross = lineDir.CrossProduct(norm);
                var normRef = i == 0 ? segmentTargets.First().CoverNormal : segmentTargets.Last().CoverNormal;
                hookOrientations[i] = (cross.DotProduct(normRef) > 0)
                    ? RebarHookOrientation.Left
                    : RebarHookOrientation.Right;

            }
        }

        /// <summary>
        /// Needs segmentLines, hookOrientations and RebarPlane from CalculateShape. It starts and
        /// commits its own Transaction on the bar type's document and throws if either step fails.
        /// </summary>
        internal Rebar Create()
        {
            using Transaction subTransaction = new(RebarData.Bar.Type.Document, "Create Rebar");
            if (subTransaction.Start() != TransactionStatus.Started)
            {
                throw new Exception("Error starting sub-transaction: " + subTransaction.GetName() + ". ");
            }

            // The last two flags let Revit match an existing shape or create a new one.
            Rebar = Rebar.CreateFromCurves(
                RebarData.Bar.Type.Document,
                (RebarStyle)RebarData.Style.Type,
                RebarData.Bar.Type,
                RebarData.Ends.Start?.Hook?.Type,
                RebarData.Ends.End?.Hook?.Type,
                Host,
                RebarPlane.Normal,
                segmentLines.Cast<Curve>().ToList(),
                hookOrientations[0],
                hookOrientations[1],
                true,
                true);

            var accessor = Rebar.GetShapeDrivenAccessor();

            var layout = RebarData.Layout;
            // The three flags are bars on the normal side, include first bar and include last bar.
            // The Single layout sets nothing here.
            if (layout.Rule == RebarLayoutRule.FixedNumber || layout.Rule == RebarLayoutRule.MaximumSpacing ||
                layout.Rule == RebarLayoutRule.MinimumClearSpacing)
            {
                // Matched on the layout object's runtime type. If Rule and the object's type
                // disagree, no layout is set.
                switch (layout)
                {
                    case RebarLayoutFixedNumber fixedNumber:
                        accessor.SetLayoutAsFixedNumber(fixedNumber.Number, DistrLength, true, true, true);
                        break;
                    case RebarLayoutMaximumSpacing maximumSpacing:
                        accessor.SetLayoutAsMaximumSpacing(maximumSpacing.Spacing, DistrLength, true, true, true);
                        break;
                    case RebarLayoutMinimumClearSpacing minimumClearSpacing:
                        accessor.SetLayoutAsMinimumClearSpacing(minimumClearSpacing.Spacing, DistrLength, true, true,
                            true);
                        break;
                }
            }
            else if (layout.Rule == RebarLayoutRule.NumberWithSpacing)
            {
                if (layout is RebarLayoutNumberWithSpacing numberWithSpacing)
                {
                    accessor.SetLayoutAsNumberWithSpacing(numberWithSpacing.Number, numberWithSpacing.Spacing,
                        true, true, true);
                }
            }

            if (subTransaction.Commit() != TransactionStatus.Committed)
            {
                throw new Exception("Error committing sub-transaction: " + subTransaction.GetName() + ". ");
            }

            return Rebar;
        }

        /// <summary>
        /// Needs a prior Create. It first checks whether Revit kept or reversed the segment order,
        /// then constrains every handle in its own transaction.
        /// </summary>
        internal void Constrain()
        {
            // Check whether the created shape kept or reversed the direction of the segment lines.
            var rebarShapeLines = Rebar.GetShapeDrivenAccessor().ComputeDrivingCurves().OfType<Line>().ToList();

            if (rebarShapeLines.Count != segmentLines.Count)
            {
                throw new Exception("Incorrect number of actual segment lines");
            }

            bool arrowDirIsPreserved = true;
            bool arrowDirIsReversed = true;
            // Reversed means Revit edge k equals our segment n-1-k with its direction negated. For
            // 3 segments, edge 0 matches segment 2.
            for (int i = 0; i < rebarShapeLines.Count; i++)
            {
                arrowDirIsPreserved &= rebarShapeLines[i].Direction.IsAlmostEqualTo(segmentLines[i].Direction);
                arrowDirIsReversed &= rebarShapeLines[i].Direction.IsAlmostEqualTo(segmentLines[segmentLines.Count - 1 - i].Direction.Negate());
            }

            // Throws when neither pattern matches, as well as when both do.
            if (arrowDirIsPreserved == arrowDirIsReversed)
            {
                throw new Exception("The rebar shape direction is both preserved and reversed which is impossible.");
            }

            isShapeReversed = arrowDirIsReversed;
            // Reversing the lists realigns segment targets with Revit edge numbers and swaps the
            // start and end targets.
            if (isShapeReversed)
            {
                // Reverse lists to account for shape inversion:
                segmentTargets.Reverse();
                endTargets.Reverse();
            }
            using (Transaction subTransaction = new(RebarData.Bar.Type.Document, "Constrain Rebar"))
            {
                if (subTransaction.Start() != TransactionStatus.Started)
                {
                    throw new Exception("Error starting sub-transaction: " + subTransaction.GetName() + ". ");
                }

                var manager = Rebar.GetRebarConstraintsManager();
                var handles = manager.GetAllHandles();

                foreach (var handle in handles)
                {
                    switch (handle.GetHandleType())
                    {
                        case RebarHandleType.RebarPlane:
                            ConstrainTo(manager, handle, DistrTargets[0]);
                            break;
                        case RebarHandleType.StartOfBar:
                            ConstrainTo(manager, handle, endTargets[0]);
                            break;
                        case RebarHandleType.EndOfBar:
                            ConstrainTo(manager, handle, endTargets[1]);
                            break;
                        case RebarHandleType.Edge:
                            // Edge numbers index the possibly reversed segmentTargets.
                            ConstrainTo(manager, handle, segmentTargets[handle.GetEdgeNumber()]);
                            break;
                        case RebarHandleType.OutOfPlaneExtent:
                            // Single and NumberWithSpacing layouts have no far-end target, so this
                            // handle is left free.
                            if (RebarData.Layout.Rule != RebarLayoutRule.Single &&
                                RebarData.Layout.Rule != RebarLayoutRule.NumberWithSpacing)
                            {
                                ConstrainTo(manager, handle, DistrTargets[1]);
                            }
                            break;
                    }
                }

                if (subTransaction.Commit() != TransactionStatus.Committed)
                {
                    throw new Exception("Error committing sub-transaction: " + subTransaction.GetName() + ". ");
                }
            }
        }

        /// <summary>
        /// Picks the constraint candidate that matches the target and makes it preferred. A null
        /// target or no match leaves the handle unchanged.
        /// </summary>
        private void ConstrainTo(RebarConstraintsManager manager, RebarConstrainedHandle handle, ConstraintTarget target)
        {
            if (target == null) return;
            if (target is ConstraintTargetToFace targetToFace)
            {
                // For faces, the first candidate with the requested constraint type is used.
                var constraint = manager.GetConstraintCandidatesForHandle(handle, targetToFace.Reference)
                    .FirstOrDefault(x => x.GetConstraintType() == targetToFace.ConstraintType);

                if (constraint != null) manager.SetPreferredConstraintForHandle(handle, constraint);
            }
            else if (target is ConstraintTargetToRebar targetToRebar)
            {

                // For rebars, candidates are filtered by type, then by edge, bend or hook end and
                // by angle.
                var candidates = manager.GetConstraintCandidatesForHandle(handle, targetToRebar.Rebar.Id)
                    .Where(x => x.GetTargetRebarConstraintType() == targetToRebar.Type);

                RebarConstraint constraint = null;
                switch (targetToRebar.Type)
                {
                    case TargetRebarConstraintType.Edge:
                        constraint =
                            candidates.FirstOrDefault(x => x.GetTargetRebarEdgeNumber() == targetToRebar.EdgeNumber);
                        break;

                    case TargetRebarConstraintType.BarBend:
                        constraint = candidates.FirstOrDefault(x =>
                            x.GetTargetRebarEdgeNumber() == targetToRebar.EdgeNumber &&
                            x.GetTargetRebarBendNumber() == targetToRebar.BendNumber &&
                            x.GetTargetRebarAngleOnBarOrHookBend() == targetToRebar.Angle);
                        break;
                    case TargetRebarConstraintType.HookBend:
                        constraint = candidates.FirstOrDefault(x =>
                            x.GetTargetRebarHookBarEnd() == targetToRebar.EdgeNumber &&
                            x.GetTargetRebarAngleOnBarOrHookBend() == targetToRebar.Angle);
                        break;
                    default:
                        constraint = candidates.FirstOrDefault();
                        break;
                }

                if (constraint == null)
                {
                    return;
                }

                // Bend and hook constraints keep Revit's own distance. The other types get an
                // explicit distance.
                if (targetToRebar.Type != TargetRebarConstraintType.BarBend &&
                    targetToRebar.Type != TargetRebarConstraintType.HookBend)
                {
                    constraint.SetToUseClearBarSpacing(false);

                    // The sign of Revit's current distance is kept and only the magnitude is
                    // replaced.
                    var sign = (constraint.GetDistanceToTargetRebar() > 0);
                    var offset = Math.Abs(targetToRebar.UserOffset);

                    if (targetToRebar.UseClearBarSpacing)
                    {
                        // With clear spacing, the host bar radius plus the new bar radius is
                        // added. For UserOffset 0.1, host diameter 0.05 and new diameter 0.04 the
                        // magnitude is 0.1 + 0.025 + 0.02 = 0.145.
                        offset += targetToRebar.BendData.BarModelDiameter / 2;
                        switch (handle.GetHandleType())
                        {
                            case RebarHandleType.RebarPlane:
                                offset += RebarData.Bar.Type.BarModelDiameter / 2;
                                break;
                            case RebarHandleType.Edge:
                            case RebarHandleType.OutOfPlaneExtent:
                                offset += RebarData.Bar.Type.BarModelDiameter / 2;
                                break;
                        }
                    }

                    constraint.SetDistanceToTargetRebar(offset * (sign ? 1 : -1));
                    constraint.SetToUseClearBarSpacing(targetToRebar.UseClearBarSpacing);
                }

                manager.SetPreferredConstraintForHandle(handle, constraint);
            }
        }

        /// <summary>
        /// Corner where the rebar plane meets the planes of targets i and i+1, each shifted through
        /// GetPlane by minus half the bar diameter.
        /// </summary>
        private XYZ GetVertexAtThisAndNextPlane(int i)
        {
            return Intersect3Planes(
                RebarPlane,
                ShapeTargets[i].GetPlane(-RebarData.Bar.Type.BarModelDiameter / 2, 0),
                ShapeTargets[i + 1].GetPlane(-RebarData.Bar.Type.BarModelDiameter / 2, 0));
        }

        /// <summary>
        /// Like a bend vertex, except the plane at the bar's outer end is not shifted. For i = 0,
        /// target 0 gets 0 and target 1 gets -radius; for i = 1, the last target gets 0 and the one
        /// before it -radius.
        /// </summary>
        private XYZ GetToCoverEndVertex(int i)
        {
            var radius = RebarData.Bar.Type.BarModelDiameter / 2;
            return Intersect3Planes(
                RebarPlane,
                ShapeTargets[i == 0 ? 0 : ShapeTargets.Count - 2].GetPlane(-i * radius, 0),
                ShapeTargets[i == 0 ? 1 : ShapeTargets.Count - 1].GetPlane(-(1 - i) * radius, 0));
        }

        /// <summary>
        /// Loop corner between the last and first target planes, both shifted by minus half a
        /// diameter.
        /// </summary>
        private XYZ GetLoopExtraVertex()
        {
            return Intersect3Planes(RebarPlane,
                ShapeTargets.Last().GetPlane(-RebarData.Bar.Type.BarModelDiameter / 2, 0),
                ShapeTargets.First().GetPlane(-RebarData.Bar.Type.BarModelDiameter / 2, 0));
        }

        /// <summary>
        /// End point of an extra straight segment of the given length, chosen by the angle between
        /// the two end targets' cover normals. Within angle tolerance of 90 degrees, the end plane
        /// is moved back by length minus radius. For wider angles, it allows for the bend radius
        /// before running along the tangent. Otherwise it runs the full length along the tangent
        /// and steps one radius against the last cover normal.
        /// </summary>
        private XYZ GetExtraSegmentEndVertex(int i, double segmentLength)
        {
            var firstTarget = ShapeTargets[i == 0 ? 1 : ShapeTargets.Count - 2];
            var lastTarget = ShapeTargets[i == 0 ? 0 : ShapeTargets.Count - 1];
            var offset = RebarData.Bar.Type.BarModelDiameter / 2;

            if (Math.Abs(firstTarget.CoverNormal.AngleTo(lastTarget.CoverNormal) - Math.PI / 2) <
                RebarData.Bar.Type.Document.Application.AngleTolerance)
            {
                return Intersect3Planes(RebarPlane,
                    firstTarget.GetPlane(-offset, -(segmentLength - offset)),
                    lastTarget.GetPlane(-offset, 0));
            }

            if (firstTarget.CoverNormal.AngleTo(lastTarget.CoverNormal) > Math.PI / 2)
            {
                // The stirrup view style uses the stirrup or tie bend diameter; every other style
                // uses the standard bend diameter.
                var bendRadius = 0.5 * (RebarData.Style.Type == RebarViewStyle.Stirrup
                    ? RebarData.Bar.Type.StirrupTieBendDiameter
                    : RebarData.Bar.Type.StandardBendDiameter);

                var intersection = Intersect3Planes(RebarPlane,
                    firstTarget.GetPlane(-offset, -(bendRadius + offset)),
                    lastTarget.GetPlane(-offset, -(bendRadius + offset)));

                return intersection + lastTarget.CoverNormal * (bendRadius + offset) +
                       GetTangentVector(lastTarget.CoverNormal, firstTarget.CoverNormal) *
                       (segmentLength - (bendRadius + 2 * offset));
            }

            return Intersect3Planes(RebarPlane,
                       firstTarget.GetPlane(-offset, offset),
                       lastTarget.GetPlane(-offset, offset)) +
                   GetTangentVector(lastTarget.CoverNormal, firstTarget.CoverNormal) * segmentLength -
                   lastTarget.CoverNormal * 0.5 * 2 * offset;
        }

        /// <summary>
        /// n0 x (n0 x n1) is the part of -n1 perpendicular to n0. For n0 = (0,0,1) and n1 = (1,0,0)
        /// it is (-1,0,0).
        /// </summary>
        private XYZ GetTangentVector(XYZ n0, XYZ n1)
        {
            return n0.CrossProduct(n0.CrossProduct(n1)).Normalize();
        }

        /// <summary>
        /// A negative distance moves the origin against the normal. The orientation is unchanged.
        /// </summary>
        public static Plane OffsetPlane(Plane plane, double distance)
        {
            return Plane.CreateByNormalAndOrigin(plane.Normal, plane.Origin + plane.Normal * distance);
        }

        /// <summary>
        /// Uses Cramer's rule to return <see cref="XYZ"/> that intersects the three planes.
        /// </summary>
        public static XYZ Intersect3Planes(Plane p0, Plane p1, Plane p2)
        {
            // The triple product is zero when the three normals are coplanar, for example when two
            // planes are parallel, so no single point exists.
            double denominator = p0.Normal.CrossProduct(p1.Normal).DotProduct(p2.Normal);

            if (denominator.IsAlmostEqual(0))
            {
                throw new Exception("Planes are not intersecting");
            }

            // Each term uses that plane's offset n·origin. The planes x=1, y=2 and z=3 with unit
            // normals give a denominator of 1 and the point (1,2,3).
            return (p0.Normal.DotProduct(p0.Origin) * p1.Normal.CrossProduct(p2.Normal) +
                p1.Normal.DotProduct(p1.Origin) * p2.Normal.CrossProduct(p0.Normal) +
                p2.Normal.DotProduct(p2.Origin) * p0.Normal.CrossProduct(p1.Normal)) / denominator;
        }


        /// <summary>
        /// Returns the signed parameter t where origin + t * direction reaches the plane. For the
        /// plane z = 5 and a line from the origin along +z, t is 5. A line parallel to the plane
        /// returns false with t = 0.
        /// </summary>
        public static bool IntersectLineWithPlane(Plane plane, Line line, out double lineParam)
        {
            double denominator = line.Direction.DotProduct(plane.Normal);

            if (denominator.IsAlmostEqual(0))
            {
                lineParam = 0;
                return false;
            }

            lineParam = (plane.Origin - line.Origin).DotProduct(plane.Normal) / denominator;
            return true;
        }

    }
}
