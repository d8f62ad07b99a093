/*
 * Selects the rebar that no rebar tag or multi-reference annotation points to. It collects rebar,
 * tags and annotations with the same selection flags and gathers the element ids the annotations
 * reference. It then removes those ids from the rebar set.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Linq;
using DalriVio.Core;

namespace DalriVio.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    public class SelectRebarWithoutAnnotation : RvtCommandBase
    {
        public override string ContextualHelpUrl =>
            "https://rebar-tools.example/features/select-without-annotation/";

        public override string Label =>
            "Without" +
            Environment.NewLine +
            "Tag or MRA";

        public override string LongDescription =>
            ElementFilterUtils.GetDescriptionForSelectElements(false, true);

        public override string ToolTip =>
            "Selects all rebar which have no associated tags or multi rebar annotations in the active view.";

        public override void Command()
        {
            var collectorRebar = ElementFilterUtils.SelectElements(UiDocument, BuiltInCategory.OST_Rebar,
                manualSelection: false, defaultSelectAll: true);

            // With no rebar there is nothing to select, so annotations are not collected.
            if (collectorRebar.GetElementCount() == 0)
            {
                Result = Result.Cancelled;
                return;
            }

            // The annotations are collected with the same selection flags as the rebar.
            var collectorTag = ElementFilterUtils.SelectElements(UiDocument, BuiltInCategory.OST_RebarTags,
                manualSelection: false, defaultSelectAll: true);
            var collectorMra = ElementFilterUtils.SelectElements(UiDocument, BuiltInCategory.OST_MultiReferenceAnnotations,
                manualSelection: false, defaultSelectAll: true);

            // The casts rely on the category filters returning only IndependentTag and
            // MultiReferenceAnnotation elements.
            var eidRefdByTags = collectorTag.SelectMany(x => (x as IndependentTag).GetTaggedLocalElementIds());
            var eidRefdByMras = collectorMra.SelectMany(x => RebarUtils.GetElementIdsRefdByMRA(x as MultiReferenceAnnotation));

            // Materialized so the count can be checked; duplicate ids from several annotations are
            // harmless.
            var eidsRefdByTagsOrMras = eidRefdByTags.Concat(eidRefdByMras).ToList();

            // The id-based FilteredElementCollector constructor rejects an empty collection, so
            // with no references every rebar is selected directly. Restricting to rebar drops
            // other tagged elements before exclusion.
            var selectedElementIds =
                eidsRefdByTagsOrMras.Count > 0 ?
                collectorRebar.Excluding(
                   new FilteredElementCollector(Document, eidsRefdByTagsOrMras)
                       .OfCategory(BuiltInCategory.OST_Rebar)
                       .ToElementIds()
                       ).ToElementIds() :
                collectorRebar.ToElementIds();

            SelectAndSaveCountForAnalytics(selectedElementIds);
        }
    }
}
