/*
 * Accepts only shape-driven rebar that has an accessor, is not set to produce varying bars from
 * constraints, and has at least one driving curve that is not a Line. Reference picking throws
 * instead of filtering.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;
using System;
using System.Linq;

namespace DalriVio.Core.ConstrainedRebar
{
	internal class ConstrainedRebarSourceSelectionFilter : ISelectionFilter
	{
		public bool AllowElement(Element elem)
		{
			if (elem is not Rebar rebar)
				return false;

			if (!rebar.IsRebarShapeDriven())
				return false;

			var accessor = rebar.GetShapeDrivenAccessor();

			if (accessor == null)
				return false;

			if (accessor.UseRebarConstraintsToProduceVaryingBars)
				return false;

			if (accessor.ComputeDrivingCurves().All(x => x is Line))
				return false;

			return true;
		}

		public bool AllowReference(Reference reference, XYZ position)
		{
			throw new NotImplementedException();
		}
	}
}
