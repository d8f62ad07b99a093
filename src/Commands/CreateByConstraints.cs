/*
 * Runs an interactive rebar-creation command. A dialog gathers bar type, style, layout, hooks and
 * composer choices. These can start from the previous run on the same document or from one
 * selected rebar, and the dialog reopens after each request to pick a source rebar. The choices
 * build a ConstrainedRebarModel and a shape composer. Picked points on elements then add targets,
 * and once enough valid targets exist the model is distributed, created and constrained inside one
 * transaction group. Later picks roll the group back before recreating the rebar, so only the last
 * rebar is kept when the group is assimilated.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DalriVio.Core;
using DalriVio.Core.ConstrainedRebar;
using DalriVio.ViewModels;
using DalriVio.Views;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Element = Autodesk.Revit.DB.Element;
using ConstraintTarget = DalriVio.Core.ConstrainedRebar.ConstraintTarget;

namespace DalriVio.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CreateByConstraints : RvtCommandBase
    {
        /// <summary>
        /// Kept across runs so that a later run on a document with the same path can reuse these
        /// choices. It is assigned after every dialog close, cancels included.
        /// </summary>
        static CreateByConstraintsViewModel prevViewModel;

        public override string ContextualHelpUrl => "https://rebartools.example/features/create-by-constraints/";

        /// <summary>
        /// Environment.NewLine splits the button label over two lines.
        /// </summary>
        public override string Label => $"By{Environment.NewLine}Constraints";

        public override string LongDescription => ExperimentalFeatureDescription;

        public override string ToolTip => "Create rebar by selecting constraint targets";

        public override void Command()
        {
            var cameraMgr = new ViewCameraManager(UiDocument);
            var viewModel = new CreateByConstraintsViewModel(Document);
            // Earlier choices are reused only when the previous run was on a document with the
            // same path.
            if (prevViewModel?.DocPath == Document.PathName)
            {
                viewModel.UsePrevious(prevViewModel);
            }

            var selectedIds = UiDocument.Selection.GetElementIds();
            // A single preselected rebar that passes the source filter seeds the dialog before it
            // opens. Any other selection is ignored.
            if (selectedIds.Count == 1 &&
                Document.GetElement(selectedIds.First()) is Rebar sourceRebar &&
                new ConstrainedRebarSourceSelectionFilter().AllowElement(sourceRebar))
            {
                viewModel.UseSelection(sourceRebar);
            }

            // The dialog reopens after each pick attempt, successful or cancelled, so the user
            // returns to the updated choices.
            do
            {
                var view = new CreateByConstraintsView
                {
                    DataContext = viewModel
                };
                view.ShowDialog();
                prevViewModel = viewModel;

                // Closing the window without a command, or choosing Cancel, ends the command as
                // cancelled.
                if (viewModel.Result == null || viewModel.Result == viewModel.CancelCommand)
                {
                    Result = Result.Cancelled;
                    return;
                }

                if (viewModel.Result == viewModel.PickCommand)
                {
                    // Pressing Escape during this pick is caught and ignored, so the loop simply
                    // shows the dialog again.
                    try
                    {
                        var pickedRef = UiDocument.Selection.PickObject(
                            ObjectType.Element,
                            new ConstrainedRebarSourceSelectionFilter(),
                            "Select a rebar to copy its parameters");
                        viewModel.UseSelection(Document.GetElement(pickedRef) as Rebar);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                }
            } while (viewModel.Result == viewModel.PickCommand);

            // A default BarType means the view model found no bar types, so nothing can be
            // created.
            if (viewModel.BarType == default)
            {
                Result = Result.Failed;
                ErrorMessage = "There are no Rebar bar types found in the project";
                return;
            }

            // Style and Layout are held as integers in the view model and cast to Revit enums
            // here. The third constructor argument is null.
            var rebarModel = new ConstrainedRebarModel(Document.GetElement(viewModel.BarType.ToElementId()) as RebarBarType, (RebarStyle)viewModel.Style, null)
            {
                Layout = (RebarLayoutRule)viewModel.Layout,
                Number = viewModel.Number,
                Spacing = viewModel.Spacing,
                StartHookType = Document.GetElement(viewModel.StartHookType.ToElementId()) as RebarHookType,
                FinishHookType = Document.GetElement(viewModel.FinishHookType.ToElementId()) as RebarHookType
            };

            // A Loop start composer builds a closed shape. Any other value builds an open shape,
            // where each end uses a free attacher when its composer value is 0 and a fixed-length
            // attacher otherwise.
            var composer = (ConstrainedShapeComposerType)viewModel.StartComposer switch
            {
                ConstrainedShapeComposerType.Loop => (ConstrainedShapeComposer)new ConstrainedShapeComposerLoop(),
                _ => new ConstrainedShapeComposerOpen(
                    viewModel.StartComposer == 0 ? new ConstrainedShapeTargetAttacher() : new ConstrainedShapeTargetAttacherFixed(viewModel.StartFixedLength),
                    viewModel.FinishComposer == 0 ? new ConstrainedShapeTargetAttacher() : new ConstrainedShapeTargetAttacherFixed(viewModel.FinishFixedLength)),
            };

            var distributor = new ConstrainedDistributor();
            Rebar rebar = null;
            using (TransactionGroup tg = new TransactionGroup(Document, "Create Rebar by Constraints"))
            {
                tg.Start();

                using (Transaction t = new Transaction(Document, "Create Rebar"))
                {
                    // Continuous composers keep asking for targets until the user cancels. Other
                    // composers stop as soon as a valid rebar exists.
                    while (composer.AllowsContinousSelection || (!composer.AllowsContinousSelection && rebar?.IsValidObject != true))
                    {
                        try
                        {
                            // The filter gets the current rebar id, model, composer and
                            // distributor so it can judge each candidate against what is already
                            // built. The prompt depends on whether a rebar exists and how many
                            // shape targets are set.
                            var constraintRef = UiDocument.Selection.PickObject(
                                ObjectType.PointOnElement,
                                new ConstrainedShapeTargetSelectionFilter(Document, rebar?.Id, rebarModel, composer, distributor),
                                composer.GetPickPrompt(rebar != null, rebarModel.ShapeTargets.Count));

                            composer.AddFinish(rebarModel, ConstraintTarget.Create(Document, constraintRef));
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
                        catch (Exception e)
                        {
                            // Any other error is shown in a dialog and the loop continues, so the
                            // user can pick again.
                            new TaskDialog("Pick error") { MainContent = e.Message, ExpandedContent = e.StackTrace }.Show();
                        }

                        // Creation waits until the composer's minimum target count is reached and
                        // every shape target passes the angle check.
                        if (rebarModel.ShapeTargets.Count >= composer.MinTargetCount && rebarModel.AreAllShapeTargetsInAngle())
                        {
                            distributor.Distribute(rebarModel);

                            // A committed transaction means an earlier rebar was created. Rolling
                            // the group back discards it, and the camera is saved and restored
                            // around the rollback. Face targets then rebuild their references
                            // before the group restarts.
                            if (t.GetStatus() == TransactionStatus.Committed)
                            {
                                cameraMgr.Save();
                                tg.RollBack();
                                cameraMgr.Restore();
                                foreach (var o in rebarModel.ShapeTargets.OfType<ConstraintTargetFace>())
                                {
                                    o.RebuildReference();
                                }
                                foreach (var o in rebarModel.DistrTargets.OfType<ConstraintTargetFace>())
                                {
                                    o.RebuildReference();
                                }
                                tg.Start();
                            }

                            // Creating and constraining are committed in two steps, so the rebar
                            // exists before Constrain runs. A failed commit ends the command as
                            // failed.
                            t.Start();
                            rebar = rebarModel.Create();
                            if (t.Commit() != TransactionStatus.Committed)
                            {
                                Result = Result.Failed;
                                return;
                            }

                            t.Start();
                            rebarModel.Constrain(rebar);
                            rebar.SetUnobscuredInView(UiDocument.ActiveView, true);
                            if (composer.AllowsContinousSelection)
                            {
                                // In continuous mode the intermediate rebar is shown halftone
                                // while more targets may follow.
                                UiDocument.ActiveView.SetElementOverrides(rebar.Id, new OverrideGraphicSettings().SetHalftone(true));
                            }
                            if (t.Commit() != TransactionStatus.Committed)
                            {
                                Result = Result.Failed;
                                return;
                            }

                        }
                    }
                    
                    // After the loop, the last valid rebar gets the dialog's partition value and,
                    // in continuous mode, has its halftone removed.
                    if (rebar?.IsValidObject == true)
                    {
                        t.Start();

                        rebar.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM).Set(viewModel.Partition);
                        if (composer.AllowsContinousSelection)
                        {
                            UiDocument.ActiveView.SetElementOverrides(rebar.Id, new OverrideGraphicSettings().SetHalftone(false));
                        }

                        t.Commit();
                    }
                }

                // Assimilate merges the committed transactions into a single undo entry named
                // after the group.
                tg.Assimilate();
            }

            // Only a rebar that still exists is selected and counted.
            if (rebar?.IsValidObject == true)
            {
                SelectAndSaveCountForAnalytics([rebar.Id]);
            }
        }

        /// <summary>
        /// The choices of an earlier run, read back by the older dialog's ChoicesViewModel.
        /// </summary>
        internal class Parameters
        {
            internal Core.ConstraintTarget[] LinkShapeTargets;
            internal Core.ConstraintTarget[] LinkDistrTargets;
            internal Core.ConstraintTarget[] LaceEndTargets;
            internal RebarData Link;
            internal RebarData Lace;
        }
    }
}
