/*
 * Declares one contract for rebar-like elements: bar counts, a normal vector, and per-view
 * presentation mode, bar hiding and unobscured state.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace DalriVio.Core
{
    public interface IRebarCommon
    {
        int NumberOfBarPositions { get; }
        int Quantity { get; }
        XYZ Normal { get; }

        bool CanApplyPresentationMode(View view);
        bool HasPresentationOverrides(View view);
        RebarPresentationMode GetPresentationMode(View view);
        /// <summary>
        /// Hiding is queried and set per view and per bar index, not for the whole element.
        /// </summary>
        bool IsBarHidden(View view, int barIndex);
        void SetBarHiddenStatus(View view, int barIndex, bool hide);
        void SetPresentationMode(View view, RebarPresentationMode mode);
        bool IsUnobscuredInView(View view);
        void SetUnobscuredInView(View view, bool unobscured);
    }
}
