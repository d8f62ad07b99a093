/*
 * Adds a multi-reference annotation to each selected rebar in the active view, as a Revit external
 * command. The command checks the view type and builds a view model, reusing the previous dialog's
 * settings for the same document path and then a selected annotation. It shows the dialog and
 * collects the selected rebar together with existing annotations that reference them, asking how
 * to treat those annotations. In one transaction it sets each bar's presentation mode, creates its
 * annotation and offsets and turns the tag. The created ids are then passed to
 * SelectAndSaveCountForAnalytics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using DalriVio.Core;
using DalriVio.ViewModels;
using DalriVio.Views;
using JetBrains.Annotations;

namespace DalriVio.Commands
{
    [UsedImplicitly]
    [Transaction(TransactionMode.Manual)]
	internal class Annotate : RvtCommandBase
	{
		/// <summary>
		/// Static, so it survives between runs of the command; it is reused only when its DocPath
		/// equals the current document's path.
		/// </summary>
		private static AnnotateViewModel? prevViewModel;
		/// <summary>
		/// Only these view types pass the check at the start of Command; any other active view
		/// fails with a message listing them.
		/// </summary>
		private readonly ViewType[] supportedViewTypes =
		{
			ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.AreaPlan, ViewType.Elevation, ViewType.Section,
			ViewType.Detail, ViewType.Rendering, ViewType.Walkthrough, ViewType.DraftingView
		};

		public override string ContextualHelpUrl => "https://rebar-tools.example/features/multi-rebar-annotation/";
		public override string Label => "Multi-Rebar" + Environment.NewLine + "Annotation";
		public override string ToolTip => "Adds multi-rebar annotations to multiple rebar in one step.";
		public override string LongDescription => string.Join(Environment.NewLine + Environment.NewLine, ElementFilterUtils.GetDescriptionForSelectElements(true, true), ExperimentalFeatureDescription);
		public override void Command()
		{
			if (!supportedViewTypes.Contains(ActiveView.ViewType))
			{
				Result = Result.Failed;
				ErrorMessage = $"The type of the active view is not supported. Supported view types are: {string.Join(", ", supportedViewTypes.Select(x => x.ToString()))}";
				return;
			}

			AnnotateViewModel vm = new AnnotateViewModel(Document);
			if (prevViewModel?.DocPath == Document.PathName)
			{
				vm.UsePrevious(prevViewModel);
			}

			ICollection<ElementId> selectedElementIds = UiDocument.Selection.GetElementIds();
			// Runs after UsePrevious, so whatever it sets is applied last; it applies only when
			// exactly one element is selected and that element is an annotation.
			if (selectedElementIds.Count == 1 && Document.GetElement(selectedElementIds.Single()) is MultiReferenceAnnotation selectedAnnotation)
			{
				vm.UseSelection(selectedAnnotation);
			}

			// Without an annotation type nothing can be created, so the command ends as Cancelled;
			// a posted View Properties command runs only after this command returns.
			if (vm.MRAType == null)
			{
				TaskDialog td = new TaskDialog("No Multi-Rebar Annotation loaded")
				{
					MainInstruction = "There is no Multi-Rebar Annotation loaded. Do you want to create a default one now?",
					CommonButtons = TaskDialogCommonButtons.No | TaskDialogCommonButtons.Yes,
					DefaultButton = TaskDialogResult.Yes
				};
				if (td.Show() == TaskDialogResult.Yes)
				{
					UiApplication.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.ViewProperties));
				}
				Result = Result.Cancelled;
				return;
			}

			Views.Annotate wnd = new Views.Annotate
            {
                DataContext = vm
            };
            wnd.ShowDialog();
            // Stored before the dialog result is checked, so the settings of a cancelled dialog
            // are also remembered for the next run.
            prevViewModel = vm;

			// Compares the result by reference with the view model's create command; any other way
			// of closing the dialog cancels.
			if (vm.Result != vm.CreateCommand)
			{
				Result = Result.Cancelled;
				return;
			}
			
			FilteredElementCollector rebarCollector = ElementFilterUtils.SelectElements(UiDocument, BuiltInCategory.OST_Rebar, true, true);
			if (rebarCollector.GetElementCount() == 0)
			{
                Result = Result.Cancelled;
				return;
			}

			// Builds groups of annotation ids keyed by the id of the rebar they reference, from
			// the annotations found by SelectElements.
			IEnumerable<IGrouping<ElementId, ElementId>> elementIdsInMRAsGroupedByRebarId = GetMRAsGroupedByRebarId(Document, ElementFilterUtils.SelectElements(UiDocument, BuiltInCategory.OST_MultiReferenceAnnotations, false, false));
			// Cancel is only a default: when no selected bar has an annotation, the loop finds no
			// group and never reads it.
			TaskDialogResult tdResult = TaskDialogResult.Cancel;
			// Counts groups, so the number is of selected bars that have at least one annotation,
			// not of annotations.
			int existingCount = elementIdsInMRAsGroupedByRebarId.Count(x => rebarCollector.Select(b => b.Id).Contains(x.Key));
			if (existingCount > 0)
			{
				TaskDialog td = new TaskDialog("Existing Multi Rebar Annotation")
				{
					MainInstruction = string.Format("There are {0} multi rebar annotation(s) in the view that already reference the selected rebar. How to proceed? ", existingCount),
                    CommonButtons = TaskDialogCommonButtons.Cancel,
                    AllowCancellation = true
                };
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Delete and recreate the annotation(s)");
                // This choice has no case in the loop's switch, so existing annotations stay and a
                // new one is added.
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Create duplicate annotation(s)");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Skip the rebar which already have annotation(s)");
                td.DefaultButton = TaskDialogResult.CommandLink1;
				tdResult = td.Show();
				if (tdResult == TaskDialogResult.Cancel)
				{
					Result = Result.Cancelled;
					return;
				}
			}

			// The type is looked up in the view model's MRATypes by its selected key; the cast
			// yields null if the entry is of another type.
			Parameters par = new Parameters
			{
				MRAType = vm.MRATypes[vm.MRAType] as MultiReferenceAnnotationType,
				BarPresMode = (RebarPresentationMode)vm.BarPresMode
			};

			List<ElementId> annotationIds = new List<ElementId>();
			using Transaction t = new Transaction(Document, "Multi Rebar Annotation");
			t.Start();
			foreach (Element element in rebarCollector)
			{
				if (RebarUtils.ExtractRebarInterface(element) is not { } rebarInterface)
				{
					continue;
				}

				// A linear search over the groups for each bar; null means the bar has no
				// annotation yet.
				IGrouping<ElementId, ElementId>? annotationElementIds = elementIdsInMRAsGroupedByRebarId.FirstOrDefault(x => x.Key == element.Id);
				if (annotationElementIds != null)
				{
					switch (tdResult)
					{
						case TaskDialogResult.CommandLink3:
							continue;
						case TaskDialogResult.CommandLink1:
							foreach (ElementId annotationElementId in annotationElementIds)
							{
								// Existing annotations are deleted before the view checks below,
								// so a bar that then fails a check ends up with none. An annotation
								// of several bars is already gone for the later ones.
								if (Document.GetElement(annotationElementId) != null)
									Document.Delete(annotationElementId);
							}
							break;
					}
				}

				// The dimension line runs along the bar normal inside the plane whose normal is
				// the view direction, so bars whose normal is not perpendicular to the view
				// direction are skipped.
				if (!rebarInterface.CanApplyPresentationMode(ActiveView) || !rebarInterface.Normal.DotProduct(ActiveView.ViewDirection).IsAlmostEqual(0))
				{
					continue;
				}

				// Middle replaces only a missing override or one showing All; another existing
				// override is kept. Every other mode is always applied.
				if (par.BarPresMode == RebarPresentationMode.Middle)
				{
					if (!rebarInterface.HasPresentationOverrides(ActiveView) ||
					    rebarInterface.GetPresentationMode(ActiveView) == RebarPresentationMode.All)
					{
						rebarInterface.SetPresentationMode(ActiveView, par.BarPresMode);
					}
				}
				else
				{
					rebarInterface.SetPresentationMode(ActiveView, par.BarPresMode);
				}

				MultiReferenceAnnotationOptions? options = GetMRAOptions(element, ActiveView, par.MRAType);
				if (options == null || !MultiReferenceAnnotation.AreReferencesValidForLinearDimension(ActiveView.Document, ActiveView.Id, options))
				{
					continue;
				}

				MultiReferenceAnnotation multiReferenceAnnotation = MultiReferenceAnnotation.Create(Document, ActiveView.Id, options);
				// Recorded before the tag check, so an annotation counts even when its tag is not
				// adjusted.
				annotationIds.Add(multiReferenceAnnotation.Id);

				if (Document.GetElement(multiReferenceAnnotation.TagId) is not IndependentTag tag)
				{
					continue;
				}

				BoundingBoxXYZ tagBBox = tag.get_BoundingBox(ActiveView);
				// Uses the extent along the view's up direction as the tag height for the offset below.
				double height = Math.Abs((tagBBox.Max - tagBBox.Min).DotProduct(ActiveView.UpDirection));

				// Angle from the view's up direction to the dimension line, measured about the
				// view direction. Example: π/4 takes the first branch, moves the tag half its
				// height along DimensionLineDirection × ViewDirection, and gives RotationAngle π/4
				// − π/2 = −π/4.
				double angle = ActiveView.UpDirection.AngleOnPlaneTo(options.DimensionLineDirection, ActiveView.ViewDirection);
				// clockwise normal distribution
				if (0 < angle && angle <= Math.PI)
				{
					tag.Location.Move(height / 2 * options.DimensionLineDirection.CrossProduct(ActiveView.ViewDirection));
					if (angle.IsAlmostEqual(Math.PI / 2))
					{
						tag.TagOrientation = TagOrientation.Horizontal;
					}
					else if (angle.IsAlmostEqual(Math.PI) || angle.IsAlmostEqual(0))
					{
						tag.TagOrientation = TagOrientation.Vertical;
					}
					else
					{
						tag.TagOrientation = TagOrientation.AnyModelDirection;
						// from Revit API doc: "rotation is measured from the tag's horizontal axis to the model direction"
						tag.RotationAngle = angle - Math.PI / 2;
					}
				}
				else // counter-clockwise normal distribution
				{
					// Mirror of the first branch. Example: 5π/4 moves the tag the opposite way and
					// gives RotationAngle 5π/4 + π/2 = 7π/4; an angle of 0 also lands here and
					// gives Vertical.
					tag.Location.Move(-height / 2 * options.DimensionLineDirection.CrossProduct(ActiveView.ViewDirection));
					if (angle.IsAlmostEqual(3 * Math.PI / 2))
					{
						tag.TagOrientation = TagOrientation.Horizontal;
					}
					else if (angle.IsAlmostEqual(0) || angle.IsAlmostEqual(Math.PI))
					{
						tag.TagOrientation = TagOrientation.Vertical;
					}
					else
					{
						tag.TagOrientation = TagOrientation.AnyModelDirection;
						// from Revit API doc: "rotation is measured from the tag's horizontal axis to the model direction"
						tag.RotationAngle = angle + Math.PI / 2;
					}
				}
			}
			// Committed once for all bars; if an exception leaves the loop, the using block
			// disposes the uncommitted transaction and Revit rolls it back.
			t.Commit();
			SelectAndSaveCountForAnalytics(annotationIds);
		}

		/// <summary>
		/// Pairs each annotation id with each element id it references, keeps only pairs whose
		/// element is in the rebar category, and groups annotation ids by rebar id. The early
		/// return keeps the id-based collector from getting an empty array. GroupBy is deferred, so
		/// the grouping is rebuilt from the stored list each time the result is enumerated.
		/// </summary>
		private static IEnumerable<IGrouping<ElementId, ElementId>> GetMRAsGroupedByRebarId(Document doc, FilteredElementCollector collector)
		{
			List<Tuple<ElementId, ElementId>> elementIdsInMRAs = collector.Cast<MultiReferenceAnnotation>().SelectMany(mra => RebarUtils.GetElementIdsRefdByMRA(mra).Select(r => new Tuple<ElementId, ElementId>(mra.Id, r))).ToList();
			if (elementIdsInMRAs.Count == 0)
			{
				return Array.Empty<IGrouping<ElementId, ElementId>>();
			}

			ICollection<ElementId> rebarIds = new FilteredElementCollector(doc, elementIdsInMRAs.Select(x => x.Item2).Distinct().ToArray()).OfCategory(BuiltInCategory.OST_Rebar).ToElementIds();
			return elementIdsInMRAs
				.Where(x => rebarIds.Contains(x.Item2))
				.GroupBy(x => x.Item2, y => y.Item1);
		}

		/// <summary>
		/// Centres the dimension origin and tag head on the element's bounding box in the view,
		/// runs the line along the bar normal, disables the leader, and dimensions only this
		/// element. The caller reaches this only after the rebar interface was extracted, which the
		/// null-forgiving call relies on.
		/// </summary>
		private static MultiReferenceAnnotationOptions GetMRAOptions(Element element, View view, MultiReferenceAnnotationType type)
		{
			BoundingBoxXYZ bb = element.get_BoundingBox(view);
			XYZ o = (bb.Max + bb.Min) / 2;
			IRebarCommon rebarInterface = RebarUtils.ExtractRebarInterface(element)!;
			MultiReferenceAnnotationOptions result = new MultiReferenceAnnotationOptions(type)
			{
				DimensionLineDirection = rebarInterface.Normal,
				DimensionLineOrigin = o,
				DimensionPlaneNormal = view.ViewDirection,
				TagHeadPosition = o,
				TagHasLeader = false
			};
			result.SetElementsToDimension(new[] {element.Id});
			return result;
		}

		/// <summary>
		/// Carries the annotation type and presentation mode chosen in the dialog into the
		/// transaction loop.
		/// </summary>
		internal class Parameters
		{
			internal MultiReferenceAnnotationType? MRAType;
			internal RebarPresentationMode BarPresMode;
		}
	}
}
