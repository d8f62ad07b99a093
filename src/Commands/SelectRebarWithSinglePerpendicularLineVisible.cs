/*
 * Selects the rebar that the active plan or section view shows only as single dots. The command
 * first checks the view type and warns about plan regions or split sections, which it does not
 * model. It then collects rebar through ElementFilterUtils and builds one resolver for them. The
 * resolver models the visible part of the view as a single solid: the crop shape, or a rectangle
 * around the rebar bounds, extruded over the view depth. Each bar's centerline is cut against that
 * solid, and a rebar is kept when every shown segment is a straight line along the view direction,
 * with one such segment at most per bar position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using DalriVio.Core;

namespace DalriVio.Commands;

[Transaction(TransactionMode.ReadOnly)]
internal class SelectRebarWithSinglePerpendicularLineVisible : RvtCommandBase
{
	public override string ContextualHelpUrl => "https://rebar-tools.example/features/select-perpendicular/";
	public override string Label => "Perpendicular";
	public override string ToolTip => "Selects all rebar which are displayed as dots in the active view.";

	public override string LongDescription => string.Join(Environment.NewLine + Environment.NewLine,
		"Finds rebar which have only a single perpendicular segment visible in the active view. " +
		"Works only in plan or section view.",
		ElementFilterUtils.GetDescriptionForSelectElements(false, true));

	public override void Command()
	{
		switch (ActiveView)
		{
			// Plan regions are only reported; their own view ranges play no part in the solid
			// built by the resolver.
			case ViewPlan plan
				when new FilteredElementCollector(plan.Document, plan.Id)
				     .OfCategory(BuiltInCategory.OST_PlanRegion)
				     .GetElementCount() > 0:
				TaskDialog.Show("Plan region", "The view contains plan regions. " +
				                               "Their specific view range is ignored, " +
				                               "and only the view range used by the plan view itself is considered.");
				break;
			case ViewPlan:
				break;
			case ViewSection section when section.IsSplitSection():
				TaskDialog.Show("Split section", "The section is split. " +
				                                 "The distinct section planes are ignored, " +
				                                 "and only the section plane used by the unsplit section is considered.");
				break;
			case ViewSection:
				break;
			// Other view types stop here, before any rebar is collected; the resolver constructor
			// would throw for them.
			default:
				Result = Result.Failed;
				ErrorMessage = "The active view is not a plan or section view.";
				return;
		}

		var collector = ElementFilterUtils.SelectElements(UiDocument,
			BuiltInCategory.OST_Rebar,
			manualSelection: false,
			defaultSelectAll: true);

		// Stopping on an empty set also protects GetBoundingBox, whose Min and Max calls throw on
		// an empty sequence.
		if (collector.GetElementCount() == 0)
		{
			Result = Result.Cancelled;
			return;
		}

		// The view solid is built once here and reused for every rebar tested below.
		var graphicalRepresentationResolver = new RebarGraphicalRepresentationResolver(ActiveView, collector);

		var selectedElementIds = collector.Where(graphicalRepresentationResolver.IsSinglePerpendicularLineVisible)
		                                  .Select(x => x.Id)
		                                  .ToList();

		SelectAndSaveCountForAnalytics(selectedElementIds);
	}

	/// <summary>
	/// Builds the view-space solid in its constructor; IsSinglePerpendicularLineVisible then
	/// classifies elements against it.
	/// </summary>
	private class RebarGraphicalRepresentationResolver
	{
		/// <summary>
		/// CurveSegmentsInside makes IntersectWithCurve return only the pieces of a curve that lie
		/// inside the solid.
		/// </summary>
		private static readonly SolidCurveIntersectionOptions intersectionOptions = new() { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
		private readonly List<Solid> viewSpaces;
		/// <summary>
		/// Starts as a unit vector pointing into the view and ends the constructor scaled to the
		/// view depth; GetRebarShapeGraphic normalizes it again.
		/// </summary>
		private readonly XYZ depthVector;

		internal RebarGraphicalRepresentationResolver(View view, FilteredElementCollector collector)
		{
			// ViewDirection points toward the viewer, so it is negated to point into the model.
			depthVector = view.ViewDirection.Negate();
			BoundingBoxXYZ? boundingBox = null;
			IList<CurveLoop> cropShape;
			if (view.CropBoxActive)
			{
				cropShape = view.GetCropRegionShapeManager().GetCropShape();
			}
			else
			{
				// GetBoundingBox stores model coordinates in Min and Max, so the inverse transform
				// maps them into the view's frame, where X and Y span the view plane.
				boundingBox = GetBoundingBox(collector, view);
				var min = boundingBox.Transform.Inverse.OfPoint(boundingBox.Min);
				var max = boundingBox.Transform.Inverse.OfPoint(boundingBox.Max);
				var boundingBoxUv = new BoundingBoxUV(min.X, min.Y, max.X, max.Y);
				CurveLoop curveLoop = new();
				curveLoop.Append(Line.CreateBound(new XYZ(boundingBoxUv.Min.U, boundingBoxUv.Min.V, 0), new XYZ(boundingBoxUv.Min.U, boundingBoxUv.Max.V, 0)));
				curveLoop.Append(Line.CreateBound(new XYZ(boundingBoxUv.Min.U, boundingBoxUv.Max.V, 0), new XYZ(boundingBoxUv.Max.U, boundingBoxUv.Max.V, 0)));
				curveLoop.Append(Line.CreateBound(new XYZ(boundingBoxUv.Max.U, boundingBoxUv.Max.V, 0), new XYZ(boundingBoxUv.Max.U, boundingBoxUv.Min.V, 0)));
				curveLoop.Append(Line.CreateBound(new XYZ(boundingBoxUv.Max.U, boundingBoxUv.Min.V, 0), new XYZ(boundingBoxUv.Min.U, boundingBoxUv.Min.V, 0)));
				List<CurveLoop> curveLoops = [curveLoop];

				// Each rectangle is built at local z = 0 and is mapped back into model space
				// through the box transform.
				for (var i = 0; i < curveLoops.Count; i++)
				{
					CurveLoop newCurveLoop = new();
					foreach (var curve in curveLoops[i])
					{
						newCurveLoop.Append(curve.CreateTransformed(boundingBox.Transform));
					}

					curveLoops[i] = newCurveLoop;
				}

				cropShape = curveLoops;
			}

			if (view is ViewPlan plan)
			{
				var viewRange = plan.GetViewRange();
				var topLevel = plan.Document.GetElement(viewRange.GetLevelId(PlanViewPlane.TopClipPlane)) as Level;
				var topOffset = viewRange.GetOffset(PlanViewPlane.TopClipPlane);
				// An unlimited top clip plane has no level; the view range then starts at the top of
				// the rebar.
				var topElevation = topLevel is null ? (boundingBox ??= GetBoundingBox(collector, view)).Max.Z : topLevel.Elevation + topOffset;
				var bottomOffset = viewRange.GetOffset(PlanViewPlane.ViewDepthPlane);
				foreach (var curveLoop in cropShape)
				{
					// Example: a loop at z = 10 with topElevation = 13 gives offsetZ = -3, so the
					// loop moves up by 3 to the top clip plane.
					var offsetZ = curveLoop.GetPlane().Origin.Z - topElevation;
					var transform = Transform.CreateTranslation(new XYZ(0, 0, -offsetZ));
					curveLoop.Transform(transform);
				}

				// A bottom-up plan looks upward, so the extrusion has to run upward as well.
				if (plan.Document.GetElement(plan.GetTypeId()) is ViewFamilyType { PlanViewDirection: PlanViewDirection.BottomUp })
				{
					depthVector *= -1;
				}

				// Depth comes from the rebar bounds when the view depth plane has no level or back
				// clipping is 0. Otherwise it comes from the two levels.
				if(plan.Document.GetElement(viewRange.GetLevelId(PlanViewPlane.ViewDepthPlane)) is not Level bottomLevel || 
				   plan.get_Parameter(BuiltInParameter.VIEW_BACK_CLIPPING).AsInteger() == default)
				{
					boundingBox ??= GetBoundingBox(collector, view);
					// The origin is raised by the top offset (to the top of the rebar when the top is
					// unlimited) so the depth is measured from the top clip plane.
					boundingBox.Transform = new Transform(boundingBox.Transform)
					                        {
						                        Origin = topLevel is null ? boundingBox.Max : boundingBox.Transform.Origin + (topOffset * XYZ.BasisZ),
					                        };
					// depthVector is still a unit vector here, so GetViewDepth returns a distance
					// that scales it to full depth.
					depthVector *= GetViewDepth(boundingBox, depthVector);
				}
				else
				{
					// Example: top at 13, bottom level at 0 with offset -1 gives a depth of |13 -
					// (-1)| = 14.
					depthVector *= Math.Abs(topElevation - (bottomLevel!.Elevation + bottomOffset));
				}
			}
			else if (view is ViewSection section)
			{
				// With far clipping at 0 the depth comes from the rebar bounds. Otherwise the far
				// offset parameter gives the depth.
				if (section.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING).AsInteger() == default)
				{
					boundingBox ??= GetBoundingBox(collector, view);
					depthVector *= GetViewDepth(boundingBox, depthVector);
				}
				else
				{
					depthVector *= section.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR).AsDouble();
				}
			}
			else
			{
				throw new ArgumentException("Invalid view type");
			}

			// The extrusion runs from the crop plane along depthVector over its full length, so
			// the solid spans the whole visible depth.
			viewSpaces = [GeometryCreationUtilities.CreateExtrusionGeometry(cropShape, depthVector, depthVector.GetLength())];
		}

		/// <summary>
		/// Returns true only if no bar position shows a curve or several dots, and at least one
		/// position shows a single dot.
		/// </summary>
		internal bool IsSinglePerpendicularLineVisible(Element element)
		{
			var numVisibleDots = 0;

			switch (element)
			{
				case Rebar { NumberOfBarPositions: var numBarPositions } rebar:
				{
					for (var i = 0; i < numBarPositions; i++)
					{
						// Positions with no bar are ignored, so they neither count as dots nor
						// reject the rebar.
						if (!rebar.DoesBarExistAtPosition(i))
							continue;

						switch (GetRebarShapeGraphic(rebar.GetTransformedCenterlineCurves(false, false, true, MultiplanarOption.IncludeOnlyPlanarCurves, i)))
						{
							case RebarShapeGraphic.MultiDot:
								return false;
							case RebarShapeGraphic.SingleDot:
								numVisibleDots++;
								break;
							case RebarShapeGraphic.Curve:
							default:
								return false;
							case RebarShapeGraphic.None:
								break;
						}
					}

					break;
				}
				case RebarInSystem { NumberOfBarPositions: var numBarPositions } rebarInSystem:
					for (var i = 0; i < numBarPositions; i++)
					{
						if (!rebarInSystem.DoesBarExistAtPosition(i))
							continue;

						switch (GetRebarShapeGraphic(rebarInSystem.GetTransformedCenterlineCurves(false, false, true, i)))
						{
							case RebarShapeGraphic.MultiDot:
								return false;
							case RebarShapeGraphic.SingleDot:
								numVisibleDots++;
								break;
							case RebarShapeGraphic.Curve:
							default:
								return false;
							case RebarShapeGraphic.None:
								break;
						}
					}
					break;
				default:
					// The collector is limited to the rebar category, so any other element type is
					// treated as an error.
					throw new ArgumentException("Invalid type of element.");
			}

			// A rebar with no segment inside the view solid at any position gives 0 here and is
			// not selected.
			return numVisibleDots > 0;
		}

		private enum RebarShapeGraphic
		{
			None,
			SingleDot,
			MultiDot,
			Curve
		}

		/// <summary>
		/// Every segment inside the solid must be a line parallel to the depth. A second such line
		/// returns MultiDot, and a non-line or tilted line returns Curve, ending the scan early.
		/// </summary>
		private RebarShapeGraphic GetRebarShapeGraphic(IList<Curve> curves)
		{
			var normalizedDepthVector = depthVector.Normalize();
			var numIntersectingLines = 0;
			foreach (var curve in curves)
			{
				var intersection = viewSpaces[0].IntersectWithCurve(curve, intersectionOptions);
				var intersectionSegmentCount = intersection.SegmentCount;
				for (var i = 0; i < intersectionSegmentCount; i++)
				{
					if (intersection.GetCurveSegment(i) is not Line line)
						return RebarShapeGraphic.Curve;

					// Both directions are accepted because a centerline may run either way through
					// the view.
					if (!line.Direction.IsAlmostEqualTo(normalizedDepthVector) &&
					    !line.Direction.IsAlmostEqualTo(normalizedDepthVector.Negate()))
						return RebarShapeGraphic.Curve;

					numIntersectingLines++;
					if (numIntersectingLines > 1)
						return RebarShapeGraphic.MultiDot;
				}
			}

			return numIntersectingLines == 0 ? RebarShapeGraphic.None : RebarShapeGraphic.SingleDot;
		}

		/// <summary>
		/// The view's own box is used as a template so its Transform is kept, and its extents are
		/// replaced by the union of the element boxes. Each call reads a fresh box from the view.
		/// </summary>
		private static BoundingBoxXYZ GetBoundingBox(FilteredElementCollector collector, View view)
		{
			var boundingBoxes = collector.Select(x => x.get_BoundingBox(null));
			var boundingBox = view.get_BoundingBox(view);
			boundingBox.Min = new XYZ(boundingBoxes.Min(b => b.Min.X), boundingBoxes.Min(b => b.Min.Y), boundingBoxes.Min(b => b.Min.Z));
			boundingBox.Max = new XYZ(boundingBoxes.Max(b => b.Max.X), boundingBoxes.Max(b => b.Max.Y), boundingBoxes.Max(b => b.Max.Z));
			return boundingBox;
		}

		private static double GetViewDepth(BoundingBoxXYZ boundingBox, XYZ depthVector)
		{
			// Example: depth (0,0,-1), origin z = 13, Min z = 0, Max z = 14 gives max(13, -1) =
			// 13.
			return Math.Max(depthVector.DotProduct(boundingBox.Min - boundingBox.Transform.Origin), depthVector.DotProduct(boundingBox.Max - boundingBox.Transform.Origin));
		}
	}
}
