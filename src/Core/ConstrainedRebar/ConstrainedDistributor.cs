/*
 * Finds, for a constrained rebar model, the pair of opposite targets its bar can be distributed
 * between, plus the plane and length of that distribution. Each consecutive pair of shape targets
 * yields two distribution targets. They come either from a rebar edge running along the line
 * common to both target normals, or from face targets at the ends of an edge line found between
 * two faces. CanDistribute only tests whether some pair gives usable targets, while Distribute
 * measures every usable pair and keeps the shortest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace DalriVio.Core.ConstrainedRebar;

internal class ConstrainedDistributor
{
	/// <summary>
	/// Geometry cache keyed by element id that persists across calls on this instance;
	/// GetDistrTargets fills it before GetEdgeLines indexes it directly, so that order must hold.
	/// </summary>
	private readonly Dictionary<ElementId, HostGeomData> geomDict = new();

	internal bool CanDistribute(ConstrainedRebarModel model)
	{
		for (var i = 1; i < model.ShapeTargets.Count; i++)
		{
			var distrTargets = GetDistrTargets(model.ShapeTargets[i - 1], model.ShapeTargets[i]);
			// GetDistrTargets leaves null slots when it finds no distribution, so such pairs are
			// skipped.
			if (distrTargets.Any(x => x == null)) continue;
			var modelOther = new ConstrainedRebarModel(model)
			{
				Plane = distrTargets[0].GetConstrainedBarPlane(model.BarDiameter / 2)
			};
			var modelOriginal = new ConstrainedRebarModel(model)
			{
				Plane = distrTargets[1].GetConstrainedBarPlane(model.BarDiameter / 2)
			};
			var distances = modelOther.GetShapeNodes().Zip(modelOriginal.GetShapeNodes(), (x, y) => x.DistanceTo(y));
			// A pair counts only when every corresponding node distance lies beyond
			// Tolerances.Vertex on one side; Zip stops at the shorter node list.
			if (!distances.All(x => x > Tolerances.Vertex) && !distances.All(x => x < -Tolerances.Vertex)) continue;
			return true;
		}
		return false;
	}

	internal void Distribute(ConstrainedRebarModel model)
	{
		var models = new List<ConstrainedRebarModel>();
		for (var i = 1; i < model.ShapeTargets.Count; i++)
		{
			var distrTargets = GetDistrTargets(model.ShapeTargets[i - 1], model.ShapeTargets[i]);
			if (distrTargets.Any(x => x == null)) continue;
			var modelOther = new ConstrainedRebarModel(model)
			{
				Plane = distrTargets[0].GetConstrainedBarPlane(0)
			};
			var modelOriginal = new ConstrainedRebarModel(model)
			{
				Plane = distrTargets[1].GetConstrainedBarPlane(0)
			};
			// Searches all node pairs for the signed gap along the model normal with the smallest
			// magnitude; position keeps the other target's node for that gap.
			var distMin = double.MaxValue;
			var position = model.Plane.Origin;
			foreach (var p0 in modelOther.GetShapeNodes())
			{
				foreach (var p1 in modelOriginal.GetShapeNodes())
				{
					var dist = (p1 - p0).DotProduct(model.Plane.Normal);
					if (Math.Abs(dist) >= Math.Abs(distMin)) continue;
					distMin = dist;
					position = p0;
				}
			}
			// Example: distMin = -10 and BarDiameter = 1 give normal = -Normal, Length = 9, and an
			// origin half a unit from the node along that flipped normal.
			var normal = model.Plane.Normal * (distMin > 0 ? 1 : -1);
			models.Add(new ConstrainedRebarModel(model)
			{
				DistrTargets = distrTargets,
				Length = Math.Abs(distMin) - model.BarDiameter,
				Plane = Plane.CreateByNormalAndOrigin(normal, position + normal * model.BarDiameter / 2)
			});
		}
		if (models.Count == 0) return;
		var distrModel = models.OrderBy(x => x.Length).First();
		// The shortest candidate replaces the model's distribution only if the model lacks
		// complete targets or the candidate is shorter than its current length.
		if (model.DistrTargets.Any(x => x == null) || distrModel.Length < model.Length)
		{
			model.DistrTargets = distrModel.DistrTargets;
			model.Length = distrModel.Length;
			model.Plane = distrModel.Plane;
		}
	}

	private ConstraintTarget[] GetDistrTargets(ConstraintTarget target0, ConstraintTarget target1)
	{
		var result = new ConstraintTarget[2];
		var targets = new[] { target0, target1 };
		var minDist = double.MaxValue;
		// The cross product gives the direction shared by both target planes, which a qualifying
		// rebar edge must follow.
		var crossProduct = targets[0].Normal.CrossProduct(targets[1].Normal).Normalize();
		var rebarTargets = targets.OfType<ConstraintTargetRebarEdge>();
		foreach (var rebarTarget in rebarTargets)
		{
			// Only rebar edges parallel to that direction, in either sense, qualify, and the
			// shortest of them wins.
			if (rebarTarget.Line.Direction.IsAlmostEqualTo(crossProduct) || rebarTarget.Line.Direction.IsAlmostEqualTo(-crossProduct))
			{
				if (rebarTarget.Line.Length >= minDist) continue;
				minDist = rebarTarget.Line.Length;
				result = GetDistrTargetsRebarSegment(rebarTarget);
			}
		}
		if (minDist < double.MaxValue) return result;
		var faceTargets = targets.OfType<ConstraintTargetFace>().ToArray();
		// Without a qualifying rebar edge, exactly two face targets are required; otherwise the
		// all-null result is returned.
		if (faceTargets.Length != 2) return result;
		foreach (var faceTarget in faceTargets)
		{
			if (!geomDict.ContainsKey(faceTarget.Host.Id)) geomDict.Add(faceTarget.Host.Id, new HostGeomData(faceTarget.Host));
			foreach (var element in geomDict[faceTarget.Host.Id].ConcealingElements)
			{
				if (!geomDict.ContainsKey(element.Id)) geomDict.Add(element.Id, new HostGeomData(element));
			}
		}
		var concealingLine = GetDistrLineBetweenFaceTargets(faceTargets[0], faceTargets[1]);
		if (concealingLine == null) return result;
		return GetDistrTargetsFaceEdgeLine(concealingLine);
	}

	private static ConstraintTargetRebar[] GetDistrTargetsRebarSegment(ConstraintTargetRebarEdge target)
	{
		var result = new ConstraintTargetRebar[2];
		// edges holds the indices of the first and last straight driving segment, so a target edge
		// equal to one of them is a terminal segment.
		var edges = new[] { 0, target.Rebar.GetShapeDrivenAccessor().ComputeDrivingCurves().OfType<Line>().Count() - 1 };
		var hookAngles = new[] { target.BendData.HookAngle0, target.BendData.HookAngle1 };
		for (var i = 0; i < 2; i++)
		{
			if (edges[i] == target.Edge && hookAngles[i] == 0)
			{
				result[i] = i == 0 ? new ConstraintTargetRebarStart(target.Rebar) : new ConstraintTargetRebarEnd(target.Rebar);
			}
			else if (target.Style == RebarStyle.StirrupTie)
			{
				result[i] = edges[i] == target.Edge ? new ConstraintTargetRebarHookBend(target.Rebar, i) : new ConstraintTargetRebarBarBend(target.Rebar, target.Edge, i);
			}
			else if (edges[i] == target.Edge)
			{
				result[i] = i == 0 ? new ConstraintTargetRebarStart(target.Rebar) : new ConstraintTargetRebarEnd(target.Rebar);
			}
			else
			{
				// An inner segment hands over to its neighbouring segment, offset inward by the
				// bend radius plus half the model diameter.
				var iNext = i == 0 ? target.Edge - 1 : target.Edge + 1;
				result[i] = new ConstraintTargetRebarEdge(target.Rebar, iNext) { UseClearBarSpacing = false };
				result[i].Offset = -result[i].BendData.BendRadius - result[i].BendData.BarModelDiameter / 2;
			}
		}
		return result;
	}

	private ConstraintTargetFace[] GetDistrTargetsFaceEdgeLine(Line line)
	{
		var result = new ConstraintTargetFace[2];
		for (var i = 0; i < 2; i++)
		{
			var targets = new List<ConstraintTargetFace>();
			foreach (var geomData in geomDict.Values)
			{
				foreach (var target in geomData.Targets)
				{
					// Faces perpendicular to the line are ignored; a face qualifies when the
					// endpoint lies on its plane within tolerance and inside its boundary.
					if (line.Direction.DotProduct(target.Normal).IsAlmostEqual(0)) continue;
					var plane = Plane.CreateByOriginAndBasis(target.PlanarFace.Origin, target.PlanarFace.XVector, target.PlanarFace.YVector);
					plane.Project(line.GetEndPoint(i), out var uv, out var distance);
					if (Math.Abs(distance) >= Tolerances.Vertex || !target.PlanarFace.IsInside(uv)) continue;
					targets.Add(target);
				}
			}
			if (targets.Count == 0) continue;
			if (targets.Count == 1)
			{
				result[i] = targets[0];
			}
			else
			{
				// With several faces at one endpoint, the one whose normal is most aligned with
				// the line direction (largest cosine) is taken.
				result[i] = targets.OrderByDescending(x => Math.Cos(x.PlanarFace.FaceNormal.AngleTo(line.Direction))).FirstOrDefault();
			}
			// The direction is reversed at the start, so IsToCover is set when the face normal
			// points away from the segment at that end.
			result[i].IsToCover = line.Direction.Multiply(i == 0 ? -1 : 1).DotProduct(result[i].Normal) > 0;
		}
		return result;
	}

	private Line GetDistrLineBetweenFaceTargets(ConstraintTargetFace target0, ConstraintTargetFace target1)
	{
		var lines0 = GetEdgeLines(target0);
		// Any picked point switches the weight from edge length to how centrally a point projects
		// onto the edge.
		var pickedPoints = new[] { target0.PickedPoint, target1.PickedPoint }.OfType<XYZ>().ToList();
		WeightFunction weightFunction = pickedPoints.Count > 0 ? GetWeightUsingPoint : GetWeightUsingLength;
		// An edge of target0 that matches an edge of target1's face end to end is shared by both
		// faces and returned directly, highest weight first.
		var sharedEdgeLine = lines0.Where(x => IsLineContainedInFace(x, target1.PlanarFace)).OrderByDescending(x => weightFunction(x, pickedPoints)).FirstOrDefault();
		if (sharedEdgeLine != null) return sharedEdgeLine;
		// Otherwise the face planes are intersected; on each face, edges parallel to the fold line
		// at the least distance are collected, distances within Tolerances.Vertex count as ties,
		// and a strictly closer edge restarts both lists.
		IntersectionHelpers.Intersect2Planes(Plane.CreateByNormalAndOrigin(target0.Normal, target0.PlanarFace.Origin), Plane.CreateByNormalAndOrigin(target1.Normal, target1.PlanarFace.Origin), out var foldLine);
		var lines = new List<List<Line>> { lines0, GetEdgeLines(target1) };
		var closestLines = new (List<(double weight, Line line)> min, List<(double weight, Line line)> max)[2];
		for (var i = 0; i < 2; i++)
		{
			var minDist = double.MaxValue;
			foreach (var line in lines[i])
			{
				if (!(line.Direction.IsAlmostEqualTo(foldLine.Direction) || line.Direction.Negate().IsAlmostEqualTo(foldLine.Direction))) continue;
				var r = foldLine.Project(line.Origin);
				if (r.Distance >= minDist + Tolerances.Vertex) continue;
				if (r.Distance < minDist - Tolerances.Vertex)
				{
					minDist = r.Distance;
					closestLines[i] = (new List<(double weight, Line line)>(), new List<(double weight, Line line)>());
				}
				var weight = weightFunction(line, pickedPoints);
				// Non-negative weights go to min and negative ones to max; length weights never
				// reach max.
				if (weight >= 0)
				{
					closestLines[i].min.Add((weight, line));
				}
				else
				{
					closestLines[i].max.Add((weight, line));
				}
			}
		}
		// FirstOrDefault on an empty sequence returns a default tuple with a null line, which
		// drives the fallback: shortest non-negative edge, then the negative weight nearest zero,
		// then the exception.
		var shortestEdgeLine = closestLines.Where(x => x.min != null).SelectMany(x => x.min).OrderBy(x => x.line.Length).FirstOrDefault().line;
		if (shortestEdgeLine != null) return shortestEdgeLine;
		var nearestOutsideEdgeLine = closestLines.Where(x => x.max != null).SelectMany(x => x.max).OrderByDescending(x => x.weight).FirstOrDefault().line;
		if (nearestOutsideEdgeLine != null) return nearestOutsideEdgeLine;
		throw new InvalidOperationException("No fold line found between the targets.");
	}

	private List<Line> GetEdgeLines(ConstraintTargetFace target)
	{
		var faceDist = target.PlanarFace.Origin.DotProduct(target.Normal);
		// Collects faces of concealing elements lying in the target's plane with either normal
		// orientation; target edges coinciding with them are dropped.
		var concealedFaces = geomDict[target.Host.Id].ConcealingElements.SelectMany(x => geomDict[x.Id].Targets).Select(x => x.PlanarFace).Where(x =>
			target.Normal.IsAlmostEqualTo(x.FaceNormal) && faceDist.IsAlmostEqual(x.Origin.DotProduct(x.FaceNormal)) ||
			target.Normal.IsAlmostEqualTo(x.FaceNormal.Negate()) && faceDist.IsAlmostEqual(x.Origin.DotProduct(x.FaceNormal.Negate())));
		var result = new List<Line>();
		foreach (EdgeArray edgeLoop in target.PlanarFace.EdgeLoops)
		{
			foreach (Edge edge in edgeLoop)
			{
				var curve = edge.AsCurve();
				if (curve is not Line line) continue;
				if (concealedFaces.Any(x => IsLineContainedInFace(line, x))) continue;
				result.Add(line);
			}
		}
		return result;
	}

	private delegate double WeightFunction(Line line, IEnumerable<XYZ> points);

	/// <summary>
	/// Multiplies the point's projected distances from start and end. On a 10-long line, a
	/// projection at 3 gives 3*7 = 21, and at 12 gives 12*-2 = -24.
	/// </summary>
	private static double GetWeightUsingPoint(Line line, IEnumerable<XYZ> points)
	{
		var positiveDist = new List<double>();
		var negativeDist = new List<double>();
		foreach (var point in points)
		{
			var distSt = (point - line.GetEndPoint(0)).DotProduct(line.Direction);
			var distEnd = (point - line.GetEndPoint(1)).DotProduct(line.Direction.Negate());
			var dist = distSt * distEnd;
			if (dist >= 0)
			{
				positiveDist.Add(dist);
			}
			else
			{
				negativeDist.Add(dist);
			}
		}
		// Positive products mean the point projects inside the segment, growing toward the middle;
		// the smallest is used, else the negative one nearest zero.
		return positiveDist.Count > 0 ? positiveDist.Min() : negativeDist.Max();
	}

	private static double GetWeightUsingLength(Line line, IEnumerable<XYZ> points)
	{
		return line.Length;
	}

	/// <summary>
	/// Tests whether the line matches a straight face edge end to end in either orientation; a line
	/// inside the face but off its edges gives false.
	/// </summary>
	private static bool IsLineContainedInFace(Line line, PlanarFace face)
	{
		foreach (EdgeArray edgeLoop in face.EdgeLoops)
		{
			foreach (Edge edge in edgeLoop)
			{
				if (edge.AsCurve() is not Line faceLine) continue;
				if (line.GetEndPoint(0).IsAlmostEqualTo(faceLine.GetEndPoint(0)) && line.GetEndPoint(1).IsAlmostEqualTo(faceLine.GetEndPoint(1)) ||
					line.GetEndPoint(0).IsAlmostEqualTo(faceLine.GetEndPoint(1)) && line.GetEndPoint(1).IsAlmostEqualTo(faceLine.GetEndPoint(0)))
				{
					return true;
				}
			}
		}
		return false;
	}
}
