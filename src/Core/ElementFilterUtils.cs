using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DalriVio.Core;

/// <summary>
/// Class containing functions to handle selection and processing of Revit elements in documents.
/// </summary>
internal static class ElementFilterUtils {
    /// <summary>
    /// Selects elements based on user selection and category.
    /// If no elements are selected, it falls back to user prompt or default selection.
    /// </summary>
    /// <param name="uidoc">UIDocument instance representing the active Revit document.</param>
    /// <param name="category">BuiltInCategory to filter elements.</param>
    /// <param name="manualSelection">If true, prompts the user to manually select elements.</param>
    /// <param name="defaultSelectAll">If true, selects all elements in view without prompt when no selection is made.</param>
    /// <returns>An FilteredElementCollector containing selected elements of the specified category.</returns>
    /// <exception cref="Exception">When no document is open or called from a family editing window.</exception>
    internal static FilteredElementCollector SelectElements(UIDocument uidoc, BuiltInCategory category,
        bool manualSelection, bool defaultSelectAll) {
        // Get collection of ElementIds for selected Elements before command is started.
        ICollection<ElementId> selectedElementIds = uidoc.Selection.GetElementIds();
        // If selection contained valid Elements, we can finalize the command.
        if (selectedElementIds.Count > 0) {
            // Create FilteredElementCollector from selectedElementIds, exclude non-category members.
            FilteredElementCollector filteredSelection =
                new FilteredElementCollector(uidoc.Document, selectedElementIds)
                    .OfCategory(category);

            // If at least 1 element was found, return it.
            if (filteredSelection.GetElementCount() > 0) {
                // A non-empty pre-selection with no element of the category falls through to
                // picking or the dialog instead of returning an empty result.
                return filteredSelection;
            }
        }

        // If user wants to select Elements, start the Pick process.
        if (manualSelection) {
            // The catch-all only rethrows; it is there so that cancellation is the one exception
            // turned into an empty result.
            try {
                // Attempt to pick a selection of objects (Elements) satisfying direct conditions.
                selectedElementIds = uidoc.Selection
                    .PickObjects(ObjectType.Element, new CategoryPickFilter(category),
                        "Please select a " + Category.GetCategory(uidoc.Document, category).Name)
                    .Select(x => x.ElementId).ToList();
                // If the selection gives at least 1 Element, we can finish the command.
                if (selectedElementIds.Count > 0) {
                    // An empty pick falls through to the dialog below, so finishing a pick with
                    // nothing selected still offers the whole view.
                    return new FilteredElementCollector(uidoc.Document, selectedElementIds)
                        .OfCategory(category);
                }
            } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {
                // Pick operation was cancelled by the user.
                // Return a collector that will yield no elements.
                return CreateEmptyCollector(uidoc.Document)
                    .OfCategory(category);
            } catch (Exception) {
                throw;
            }
        }

        // If code reaches this position, no selection has been made (by either user intent or error).
        // Ask the user if the command should be applied to all elements visible in the active view, unless overridden.
        TaskDialogResult result = defaultSelectAll ? TaskDialogResult.Yes : TaskDialogResult.No;
        // The dialog only appears when manual picking is allowed; otherwise defaultSelectAll alone
        // decides, with no prompt.
        if (manualSelection) {
            // A cancelled dialog returns a result other than Yes, so it is treated like No.
            result = new TaskDialog("Empty selection") {
                    MainInstruction = $"There were no elements selected. Should the command use all the visible " +
                                      $"{Category.GetCategory(uidoc.Document, category).Name} in the current view?",
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    AllowCancellation = true,
                    DefaultButton = result
                }
                .Show();
        }

        // If the user has consented to selecting all elements in the active view, use in-view selection.
        if (result == TaskDialogResult.Yes) {
            // A schedule or an unsupported view gives an empty collector here, so answering Yes
            // can still yield no elements.
            return GetInViewElementCollector(uidoc.ActiveView)
                .OfCategory(category);
        }

        // If code reaches this position, user either declined in-view selection or manual selection is not allowed.
        // Return a collector that will yield no elements, which will cause the command to terminate.
        return CreateEmptyCollector(uidoc.Document).OfCategory(category);
    }

    #region Selection Evaluation

    /// <summary>
    /// Builds the approppriate description string based on selection type.
    /// </summary>
    /// <param name="manualSelection">If true, prompts the user to manually select elements.</param>
    /// <param name="defaultSelectAll">If true, selects all elements in view without prompt when no selection is made.</param>
    /// <returns>A description string informing the user how selection is made and performed by the command.</returns>
    internal static string GetDescriptionForSelectElements(bool manualSelection, bool defaultSelectAll) {
        // Keep this text in step with SelectElements: the branches mirror its manualSelection and
        // defaultSelectAll handling.
        string filterSelectionDescription = @"You can focus the command on a subset of elements by selecting them ";
        if (manualSelection) {
            filterSelectionDescription += "either before or after starting the command.";
            if (defaultSelectAll) {
                filterSelectionDescription +=
                    " By finishing the pick selection empty, you get the option to execute the command on all elements in the view.";
            }
        } else {
            filterSelectionDescription += "before starting the command.";
            if (defaultSelectAll) {
                filterSelectionDescription +=
                    " On empty selection, the command automatically executes on all elements in the view.";
            }
        }

        // Matches GetInViewElementCollector, which only collects from viewports whose views pass
        // IsReinforcementViewType.
        filterSelectionDescription += " If the active view is a sheet, the command processes all eligible viewports.";
        return filterSelectionDescription;
    }

    /// <summary>
    /// Returns a collector for all elements in the given view.
    /// If the view is a sheet, returns a collector for all elements in all viewports on that sheet.
    /// If the view is a supported type, a collector for all elements in that view is returned.
    /// </summary>
    /// <param name="view">A view in an Autodesk.Revit.DB.Document</param>
    /// <returns>A FilteredElementCollector.</returns>
    private static FilteredElementCollector GetInViewElementCollector(View view) {
        Document doc = view.Document;

        // Plain views collect by view id, so only elements visible in that view are returned.
        if (IsReinforcementViewType(view.ViewType)) {
            return new FilteredElementCollector(doc, view.Id);
        }

        // Schedules are checked before sheets and yield nothing.
        if (view.ViewType == ViewType.Schedule) {
            return CreateEmptyCollector(doc);
        }

        if (view.ViewType == ViewType.DrawingSheet) {
            List<ElementFilter> listFilterByView = new List<ElementFilter>();
            // A sheet is expanded into its viewports; viewports of unsupported view types, such as
            // schedules or legends, are skipped.
            foreach (ElementId vpId in (view as ViewSheet).GetAllViewports()) {
                Viewport vp = doc.GetElement(vpId) as Viewport;
                View viewportView = doc.GetElement(vp.ViewId) as View;
                if (IsReinforcementViewType(viewportView.ViewType)) {
                    listFilterByView.Add(new VisibleInViewFilter(doc, viewportView.Id));
                }
            }

            // LogicalOrFilter needs at least one filter, so a sheet with no eligible viewport
            // falls through to the empty collector.
            if (listFilterByView.Count > 0) {
                // OR of the per-view filters, so an element shown in several viewports is returned
                // once.
                LogicalOrFilter multipleViewFilter = new LogicalOrFilter(listFilterByView);
                return new FilteredElementCollector(doc).WherePasses(multipleViewFilter);
            }
        }

        // Any other view type, such as a legend or drafting view, yields nothing.
        return CreateEmptyCollector(doc);
    }

    /// <summary>
    /// Creates an empty FilteredElementCollector.
    /// </summary>
    /// <param name="doc">Autodesk.Revit.DB.Document</param>
    /// <returns>A new FilteredElementCollector that will yield no elements.</returns>
    private static FilteredElementCollector CreateEmptyCollector(Document doc) {
        List<ElementId> emptyIdList = new List<ElementId>();
        // A collector built from an empty id list is avoided; the invalid id is added and then
        // excluded so the collector yields no elements.
        emptyIdList.Add(ElementId.InvalidElementId);
        return new FilteredElementCollector(doc, emptyIdList)
            .Excluding(new List<ElementId> { ElementId.InvalidElementId });
    }

    /// <summary>
    /// Determines if a view type is one of the types that functionality in this file will process,
    /// based on the given <paramref name="viewType"/>.
    /// </summary>
    /// <param name="viewType">The type of an Autodesk.Revit.DB.View</param>
    /// <returns>True if the view type is supported, false otherwise.</returns>
    internal static bool IsReinforcementViewType(ViewType viewType) {
        // Schedules and sheets are left out; GetInViewElementCollector handles them separately.
        if (viewType == ViewType.FloorPlan || viewType == ViewType.CeilingPlan ||
            viewType == ViewType.Elevation || viewType == ViewType.ThreeD ||
            viewType == ViewType.EngineeringPlan || viewType == ViewType.AreaPlan ||
            viewType == ViewType.Section || viewType == ViewType.Detail ||
            viewType == ViewType.Walkthrough || viewType == ViewType.Rendering) {
            return true;
        }

        return false;
    }

    #endregion

    /// <summary>
    /// An ISelectionFilter that allows only references to elements of a specified category.
    /// </summary>
    internal class CategoryPickFilter : ISelectionFilter {
        private readonly ElementId categoryId;

        /// <summary>
        /// An ISelectionFilter to use during the conditional selection process.
        /// It checks element ElementIds and their Categories.
        /// </summary>
        /// <param name="category">A BuiltInCategory to check for.</param>
        public CategoryPickFilter(BuiltInCategory category) {
            categoryId = new ElementId(category);
        }

        public bool AllowReference(Reference reference, XYZ position) {
            // References are always rejected; only whole elements can be picked through
            // AllowElement.
            return false;
        }

        public bool AllowElement(Element e) {
            // Elements without a category, such as some internal elements, can never match.
            if (e.Category is null) {
                return false;
            }

            // Any category that can be converted to a BuiltInCategory will be a match.
            return new ElementIdComparer().Equals(e.Category.Id, categoryId);
        }
    }
}
