/*
 * Holds the settings for one shape-driven rebar set and builds the bar from an ordered list of
 * targets it must run along. GetShapeNodes intersects Plane with offset target planes, and
 * GetShapeLines joins those nodes into straight segments that CanSolveRebarShape, Create and
 * Constrain all start from. Create passes the segments, hook orientations and a host to
 * Rebar.CreateFromCurves and applies the layout rule. Constrain then binds each handle of that
 * rebar to a shape or distribution target. Plane must be set and ShapeTargets must hold at least
 * two entries before any geometry method runs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalriVio.Core.ConstrainedRebar
{
	internal class ConstrainedRebarModel
	{
		/// <summary>
		/// Ordered targets: each neighbouring pair meets at one bend node, and the first and last
		/// entries fix the bar ends.
		/// </summary>
		public List<ConstraintTarget> ShapeTargets { get; set; } = new List<ConstraintTarget>();
		/// <summary>
		/// Index 0 is bound to the rebar plane handle and index 1 to the out-of-plane extent handle
		/// in Constrain; entries may stay null.
		/// </summary>
		public ConstraintTarget[] DistrTargets { get; set; } = new ConstraintTarget[2];

		/// <summary>
		/// Bend and hook bend diameters come from the bar type entry for the chosen style, so a
		/// stirrup model uses the stirrup bend diameter for both.
		/// </summary>
		public ConstrainedRebarModel(RebarBarType barType, RebarStyle style = RebarStyle.Standard, Plane? plane = null)
		{
			BarType = barType;
			Style = style;
			BarDiameter = barType.BarModelDiameter;
			Plane = plane;

			if (style == RebarStyle.Standard)
			{
				BendDiameter = barType.StandardBendDiameter;
				HookBendDiameter = barType.StandardHookBendDiameter;
			}
			else if (style == RebarStyle.StirrupTie)
			{
				BendDiameter = barType.StirrupTieBendDiameter;
				HookBendDiameter = barType.StirrupTieBendDiameter;
			}
		}

		/// <summary>
		/// The target list and array are new containers holding the same target objects, so adding
		/// or removing targets on the copy leaves the source model's list unchanged.
		/// </summary>
		public ConstrainedRebarModel(ConstrainedRebarModel model)
		{
			BarType = model.BarType;
			Style = model.Style;
			BendDiameter = model.BendDiameter;
			BarDiameter = model.BarDiameter;
			HookBendDiameter = model.HookBendDiameter;
			StartHookType = model.StartHookType;
			FinishHookType = model.FinishHookType;
			Layout = model.Layout;
			Number = model.Number;
			Spacing = model.Spacing;
			Length = model.Length;
			Plane = model.Plane;
			ShapeTargets = new List<ConstraintTarget>(model.ShapeTargets);
			DistrTargets = new ConstraintTarget[] { model.DistrTargets[0], model.DistrTargets[1] };
		}

		public RebarBarType BarType { get; }
		public RebarStyle Style { get; }
		public Plane? Plane { get; set; }
		public double BarDiameter { get; }
		public double BendDiameter { get; }
		public double HookBendDiameter { get; }
		public RebarLayoutRule Layout { get; set; }
		public int Number { get; set; }
		public double Spacing { get; set; }
		public double Length { get; set; }
		public RebarHookType? StartHookType { get; set; }
		public RebarHookType? FinishHookType { get; set; }

		/// <summary>
		/// Each segment is shortened by the tangent length of the bends and hooks at its ends, and
		/// the shape counts as solvable only if every shortened segment keeps its direction and
		/// stays at least Tolerances.ShortCurve long. For a 90° bend with BendDiameter 0.2 and
		/// BarDiameter 0.04, d = (0.1 + 0.02)·tan 45° = 0.12, so both adjoining segments lose 0.12.
		/// </summary>
		internal bool CanSolveRebarShape()
		{
			var lines = GetShapeLines();

			// A single straight segment below this fixed minimum length is rejected outright.
			if (lines.Count == 1 && lines[0].Length < 0.08202099737532809)
			{
				return false;
			}

			if (lines.Any(x => x.Length < Tolerances.ShortCurve))
			{
				return false;
			}

			// Directions are copied before any segment is replaced, so the final check can compare
			// each trimmed segment with its original direction.
			var directions = lines
				.Select(p => new XYZ(p.Direction.X, p.Direction.Y, p.Direction.Z))
				.ToList();

			// The start hook takes (HookBendDiameter/2 + BarDiameter)·tan(min(angle/2, π/4)) off
			// the first segment, so any hook of 90° or more uses tan 45° = 1.
			if (StartHookType != null)
			{
				lines[0] = Line.CreateBound(
					lines[0].GetEndPoint(0) + directions[0] * (HookBendDiameter / 2 + BarDiameter) * Math.Tan(Math.Min(StartHookType.HookAngle / 2, Math.PI / 4)),
					lines[0].GetEndPoint(1));
			}

			for (int i = 1; i < lines.Count; i++)
			{
				// Collinear segments give an angle of 0, so d is 0 and nothing is trimmed.
				var angle = directions[i - 1].AngleTo(directions[i]);
				var d = (BendDiameter / 2 + BarDiameter / 2) * Math.Tan(angle / 2);
				lines[i - 1] = Line.CreateBound(
					lines[i - 1].GetEndPoint(0),
					lines[i - 1].GetEndPoint(1) - directions[i - 1] * d);
				lines[i] = Line.CreateBound(
					lines[i].GetEndPoint(0) + directions[i] * d,
					lines[i].GetEndPoint(1));
			}

			if (FinishHookType != null)
			{
				lines[^1] = Line.CreateBound(
					lines[^1].GetEndPoint(0),
					lines[^1].GetEndPoint(1) - directions[^1] * ((HookBendDiameter / 2 + BarDiameter) * Math.Tan(Math.Min(FinishHookType.HookAngle / 2, Math.PI / 4))));
			}

			for (int i = 0; i < lines.Count; i++)
			{
				// A flipped direction means the trims from both ends of a segment overlapped.
				if (!directions[i].IsAlmostEqualTo(lines[i].Direction) || lines[i].Length < Tolerances.ShortCurve)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Parallel or opposite neighbouring normals give planes with no single intersection line,
		/// so no node could be found. A list of zero or one target returns true.
		/// </summary>
		internal bool AreAllShapeTargetsInAngle()
		{
			for (int i = 1; i < ShapeTargets.Count; i++)
			{
				if (ShapeTargets[i - 1].Normal.IsAlmostEqualTo(ShapeTargets[i].Normal)
					|| ShapeTargets[i - 1].Normal.IsAlmostEqualTo(ShapeTargets[i].Normal.Negate()))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// When both conditions hold, the second assignment wins: the cross product of the first
		/// two target normals replaces the plane taken from the rebar edge target.
		/// </summary>
		internal void TrySetDefaultRebarPlane()
		{
			var rebarEdgeTarget = ShapeTargets.Find(x => x is ConstraintTargetRebarEdge) as ConstraintTargetRebarEdge;
			if (rebarEdgeTarget != null)
			{
				Plane = Plane.CreateByNormalAndOrigin(rebarEdgeTarget.Line.Direction, rebarEdgeTarget.Plane.Origin);
			}

			if (ShapeTargets.Count >= 2)
			{
				Plane = Plane.CreateByNormalAndOrigin(
					ShapeTargets[0].Normal.CrossProduct(ShapeTargets[1].Normal),
					XYZ.Zero);
			}
		}

		/// <summary>
		/// Node i is where Plane meets targets i and i+1. Interior targets are offset by
		/// -BarDiameter/2 and the two end targets by 0. With 4 targets the nodes are (T0,T1),
		/// (T1,T2) and (T2,T3), so there is one fewer node than targets.
		/// </summary>
		internal IList<XYZ> GetShapeNodes()
		{
			var result = new XYZ[ShapeTargets.Count - 1];

			IntersectionHelpers.Intersect3Planes(Plane,
				ShapeTargets[0].GetConstrainedBarPlane(0),
				ShapeTargets[1].GetConstrainedBarPlane(-BarDiameter / 2),
				out result[0]);

			for (int i = 1; i < ShapeTargets.Count - 2; i++)
			{
				IntersectionHelpers.Intersect3Planes(Plane,
					ShapeTargets[i].GetConstrainedBarPlane(-BarDiameter / 2),
					ShapeTargets[i + 1].GetConstrainedBarPlane(-BarDiameter / 2),
					out result[i]);
			}

			IntersectionHelpers.Intersect3Planes(Plane,
				ShapeTargets[ShapeTargets.Count - 2].GetConstrainedBarPlane(-BarDiameter / 2),
				ShapeTargets[ShapeTargets.Count - 1].GetConstrainedBarPlane(0),
				out result[ShapeTargets.Count - 2]);

			return result;
		}

		/// <summary>
		/// Consecutive nodes are joined, so n nodes give n-1 segments; 4 targets give 2 segments.
		/// </summary>
		internal IList<Line> GetShapeLines()
		{
			var nodes = GetShapeNodes();
			var lines = new List<Line>();

			for (int i = 0; i < nodes.Count - 1; i++)
			{
				lines.Add(Line.CreateBound(nodes[i], nodes[i + 1]));
			}

			return lines;
		}

		/// <summary>
		/// The existing shape is reused if one matches, otherwise a new one is created. Single and
		/// any other rule not listed skip the layout call. Length is the array length for
		/// FixedNumber, MaximumSpacing and MinimumClearSpacing, while NumberWithSpacing uses Number
		/// and Spacing.
		/// </summary>
		internal Rebar Create()
		{
			var lines = GetShapeLines();
			var orientations = GetHookOrientations(lines);
			var host = GetHost();

			var rebar = Rebar.CreateFromCurves(host.Document, Style, BarType,
				StartHookType, FinishHookType,
				host,
				Plane.Normal,
				lines.Cast<Curve>().ToList(),
				orientations[0], orientations[1],
				useExistingShapeIfPossible: true, createNewShape: true);

			var accessor = rebar.GetShapeDrivenAccessor();

			switch (Layout)
			{
				case RebarLayoutRule.FixedNumber:
					accessor.SetLayoutAsFixedNumber(Number, Length, true, true, true);
					break;
				case RebarLayoutRule.MaximumSpacing:
					accessor.SetLayoutAsMaximumSpacing(Spacing, Length, true, true, true);
					break;
				case RebarLayoutRule.MinimumClearSpacing:
					accessor.SetLayoutAsMinimumClearSpacing(Spacing, Length, true, true, true);
					break;
				case RebarLayoutRule.NumberWithSpacing:
					accessor.SetLayoutAsNumberWithSpacing(Number, Spacing, true, true, true);
					break;
				default:
					break;
			}

			return rebar;
		}

		/// <summary>
		/// StartOfBar maps to the first target, EndOfBar to the last, and edge n to targets[1 + n]
		/// because entry 0 is the start. Handles whose target resolves to null get no constraint.
		/// </summary>
		internal void Constrain(Rebar rebar)
		{
			var lines = GetShapeLines();

			// The i-th driving line is paired with the i-th model segment. When every pair points
			// the opposite way, Revit ordered the bar from the other end, so the target list is
			// reversed to keep start, edge and end mapping correct.
			bool allNegative = rebar.GetShapeDrivenAccessor().ComputeDrivingCurves()
				.OfType<Autodesk.Revit.DB.Line>()
				.Select((x, i) => x.Direction.IsAlmostEqualTo(lines[i].Direction.Negate()))
				.All(x => x);

			List<ConstraintTarget> targets;

			if (allNegative)
			{
				targets = new List<ConstraintTarget>(ShapeTargets);
				targets.Reverse();
			}
			else
			{
				targets = ShapeTargets;
			}

			var manager = rebar.GetRebarConstraintsManager();

			foreach (var handle in manager.GetAllHandles())
			{
				// The out-of-plane extent is left unbound for the Single and NumberWithSpacing
				// layouts.
				ConstraintTarget target = handle.GetHandleType() switch
				{
					RebarHandleType.RebarPlane => DistrTargets[0]!,
					RebarHandleType.OutOfPlaneExtent => Layout == RebarLayoutRule.Single || Layout == RebarLayoutRule.NumberWithSpacing ? null! : DistrTargets[1]!,
					RebarHandleType.StartOfBar => targets[0],
					RebarHandleType.Edge => targets[1 + handle.GetEdgeNumber()],
					RebarHandleType.EndOfBar => targets[^1],
					_ => throw new NotImplementedException(),
				};

				if (target != null)
				{
					ConstrainTo(manager, handle, target);
				}
			}
		}

		/// <summary>
		/// Face targets take the first candidate of the matching constraint type and set the cover
		/// or host-face offset on it. Rebar targets filter candidates by target type and then pick
		/// by edge number, by bend number, or by hook end; bend and hook picks require a zero
		/// angle. When no candidate matches, the handle is left as it is.
		/// </summary>
		private static void ConstrainTo(RebarConstraintsManager manager, RebarConstrainedHandle handle, ConstraintTarget target)
		{
			if (target == null)
				return;

			if (target is ConstraintTargetFace targetToFace)
			{
				var constraint = manager.GetConstraintCandidatesForHandle(handle, targetToFace.Reference)
					.FirstOrDefault(x => x.GetConstraintType() == targetToFace.ConstraintType);

				if (constraint != null)
				{
					if (targetToFace.ConstraintType == RebarConstraintType.ToCover)
					{
						constraint.SetDistanceToTargetCover(targetToFace.Offset);
					}
					else if (targetToFace.ConstraintType == RebarConstraintType.FixedDistanceToHostFace)
					{
						constraint.SetDistanceToTargetHostFace(targetToFace.Offset);
					}

					manager.SetPreferredConstraint(constraint);
				}
			}
			else if (target is ConstraintTargetRebar targetToRebar)
			{
				var constraints = manager.GetConstraintCandidatesForHandle(handle, targetToRebar.Rebar.Id)
					.Where(x => x.GetTargetRebarConstraintType() == targetToRebar.Type);

				var constraint = targetToRebar switch
				{
					ConstraintTargetRebarEdge edge => constraints.FirstOrDefault(x => x.GetTargetRebarEdgeNumber() == edge.Edge),
					ConstraintTargetRebarBarBend bend => constraints.FirstOrDefault(x => x.GetTargetRebarEdgeNumber() == bend.Edge && x.GetTargetRebarBendNumber() == bend.Bend && x.GetTargetRebarAngleOnBarOrHookBend() == 0),
					ConstraintTargetRebarHookBend hook => constraints.FirstOrDefault(x => x.GetTargetRebarHookBarEnd() == hook.HookNumber && x.GetTargetRebarAngleOnBarOrHookBend() == 0),
					ConstraintTargetRebarRebarPlane => constraints.FirstOrDefault(),
					ConstraintTargetRebarOutOfPlane => constraints.FirstOrDefault(),
					ConstraintTargetRebarStart => constraints.FirstOrDefault(),
					ConstraintTargetRebarEnd => constraints.FirstOrDefault(),
					_ => throw new NotImplementedException(),
				};

				if (constraint == null) return;

				if (targetToRebar.Type == TargetRebarConstraintType.HookBend
					|| targetToRebar.Type == TargetRebarConstraintType.BarBend)
				{
					manager.SetPreferredConstraint(constraint);
				}
				else
				{
					double distance = 0;
					// Offsets smaller than Tolerances.Vertex leave the distance at 0.
					if (Math.Abs(targetToRebar.Offset) >= Tolerances.Vertex)
					{
						constraint.SetToUseClearBarSpacing(false);

						// The offset takes the side of the current candidate distance: with a
						// current -0.1 and an offset of 0.05, the distance becomes -0.05.
						var isSameDir = Math.Sign(constraint.GetDistanceToTargetRebar()) == Math.Sign(targetToRebar.Offset);

						distance = (isSameDir ? 1 : -1) * targetToRebar.Offset;
						// When clear spacing is wanted and OwnClearSpacing has the opposite sign
						// to the offset, twice OwnClearSpacing is added on the same side. For
						// example, an offset of 0.3 with OwnClearSpacing -0.05 on the same side
						// gives 0.3 - 0.1 = 0.2.
						if (targetToRebar.UseClearBarSpacing && Math.Sign(targetToRebar.Offset) != Math.Sign(targetToRebar.OwnClearSpacing))
						{
							distance += (isSameDir ? 2 : -2) * targetToRebar.OwnClearSpacing;
						}
					}

					if (constraint.IsUsingClearBarSpacing() != targetToRebar.UseClearBarSpacing)
					{
						constraint.SetToUseClearBarSpacing(targetToRebar.UseClearBarSpacing);
					}

					constraint.SetDistanceToTargetRebar(distance);
					manager.SetPreferredConstraint(constraint);
				}
			}
		}

		/// <summary>
		/// For each end, the in-plane perpendicular (segment direction × plane normal) is compared
		/// with the neighbouring target's normal: a positive dot gives Left, otherwise Right. With
		/// more than 3 targets, that normal is first flipped to face back along the adjoining
		/// segment. This needs at least two segments.
		/// </summary>
		private RebarHookOrientation[] GetHookOrientations(IList<Line> lines)
		{
			var hookOrientations = new RebarHookOrientation[2];

			for (int i = 0; i < 2; i++)
			{
				var segmentDir = i == 0 ? lines[0].Direction : lines[^1].Direction;

				var inPlanePerpendicular = segmentDir.CrossProduct(Plane.Normal);

				XYZ targetNormal;

				if (ShapeTargets.Count == 3)
				{
					targetNormal = i == 0 ? ShapeTargets[1].Normal : ShapeTargets[^2].Normal;
				}
				else
				{
					targetNormal = i == 0 ?
						lines[1].Direction.Negate().DotProduct(ShapeTargets[1].Normal) > 0 ?
							ShapeTargets[1].Normal
							: ShapeTargets[1].Normal.Negate()
						: lines[^2].Direction.DotProduct(ShapeTargets[^2].Normal) > 0 ?
							ShapeTargets[^2].Normal
							: ShapeTargets[^2].Normal.Negate();
				}

				if (inPlanePerpendicular.DotProduct(targetNormal) > 0)
				{
					hookOrientations[i] = RebarHookOrientation.Left;
				}
				else
				{
					hookOrientations[i] = RebarHookOrientation.Right;
				}
			}

			return hookOrientations;
		}

		/// <summary>
		/// The host is chosen in this order: a stirrup/tie rebar among the distribution targets,
		/// then the first rebar shape target, then the host of the first shape target.
		/// </summary>
		private Element GetHost()
		{
			ConstraintTargetRebar targetRebar = Array.Find(DistrTargets,
				x => x is ConstraintTargetRebar rebarTarget && rebarTarget.Style == RebarStyle.StirrupTie) as ConstraintTargetRebar;

			if (targetRebar != null)
			{
				return targetRebar.Host;
			}

			targetRebar = ShapeTargets.Find(x => x is ConstraintTargetRebar) as ConstraintTargetRebar;

			if (targetRebar != null)
			{
				return targetRebar.Host;
			}

			return ShapeTargets[0].Host;
		}
	}
}
