using Autodesk.Revit.DB.Structure;
using DalriVio.Core;

namespace DalriVio.Commands;

/// <summary>
/// ReadOnly transaction, because the command only reads elements and changes the UI selection,
/// never the model.
/// </summary>
[UsedImplicitly]
[Transaction(TransactionMode.ReadOnly)]
public class SelectRebarWithoutBendingDetail : RvtCommandBase
{
	private const BuiltInCategory RebarBendingDetailCategory = BuiltInCategory.OST_RebarBendingDetails;
	private const BuiltInParameter PartitionParameter = BuiltInParameter.NUMBER_PARTITION_PARAM;
	private const BuiltInParameter RebarNumberParameter = BuiltInParameter.REBAR_NUMBER;

	public override string ContextualHelpUrl =>
		"https://docs.example/rebar-tools/features/select-without-bending-detail/";

	public override string Label => "Without" + Environment.NewLine + "Detail";
	public override string ToolTip => "Selects all rebar which have no associated bending details in the active view.";


	public override string LongDescription => ElementFilterUtils.GetDescriptionForSelectElements(false, true);

	public override void Command()
	{
		// Select all visible rebar in the active view
		var selectedRebarFilter = ElementFilterUtils.SelectElements(UiDocument, BuiltInCategory.OST_Rebar, false, true);
		// With no rebar in the view, the command ends as cancelled and records no selection count.
		if (selectedRebarFilter.GetElementCount() == 0)
		{
			Result = Result.Cancelled;
			return;
		}

		// group the hosts of the bending details by rebar number and partition, then by partition
		var detailPartitions = ElementFilterUtils.SelectElements(UiDocument, RebarBendingDetailCategory, false, true)
			.Select(x => RebarBendingDetail.GetHost(x))
			.Select(x => Document.GetElement(x))
			.GroupBy(x => (Number: x.get_Parameter(RebarNumberParameter).AsValueString(), Partition: x.get_Parameter(PartitionParameter).AsValueString()))
			.GroupBy(x => x.Key.Partition);

		// List of Rebar to remove from selection
		var removeRebarFromSelection = new List<ElementId>();

		// A bar is dropped only when both its partition and its bar number match a detail host, so
		// equal numbers in another partition stay selected.
		foreach (var rebar in selectedRebarFilter.ToElements())
		{
			// get Partition for rebar
			var rebarPartition = rebar.get_Parameter(PartitionParameter).AsValueString();

			//If a detailed host has the same partition as the rebar, check the rebar numbers
			if (detailPartitions.Select(x => x.Key).Contains(rebarPartition))
			{
				//get the rebar number
				var rebarNumber = rebar.get_Parameter(RebarNumberParameter).AsValueString();

				// if the rebar number is detailed within this partition, exclude it from the selection
				if (detailPartitions.First(x => x.Key == rebarPartition).Select(x => x.Key.Number).Contains(rebarNumber))
				{
					// Ids are collected first and excluded together afterwards rather than removed
					// while iterating the filter's elements.
					removeRebarFromSelection.Add(rebar.Id);
				}
			}
		}

		// Excluding is only called with a non-empty list; otherwise the original filter is reused
		// unchanged.
		var filteredRebarSelection = removeRebarFromSelection.Count > 0
			? selectedRebarFilter.Excluding(removeRebarFromSelection)
			: selectedRebarFilter;

		var selection = filteredRebarSelection.ToElementIds();
		// The recorded count reflects the selection after detailed bars are excluded.
		SelectAndSaveCountForAnalytics(selection);
	}
}
