/*
 * Gives Rebar and RebarInSystem elements one IRebarCommon shape, so callers can read counts and
 * normals and manage per-view presentation, hidden bars and unobscured state without branching on
 * type. ExtractRebarInterface picks the wrapper from the element's runtime type. Each wrapper
 * holds its element and forwards every call to it. A separate helper lists the distinct element
 * ids referenced by a multi-reference annotation's dimension.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DalriVio.Core;

namespace DalriVio.RevitUtils;

internal static class RebarUtils
{
    /// <summary>
    /// Returns null for any element that is neither kind of rebar, so callers must check before
    /// use.
    /// </summary>
    internal static IRebarCommon ExtractRebarInterface(this Element element)
    {
        if (element is Rebar r)
            return new RebarWrapper(r);

        if (element is RebarInSystem rs)
            return new RebarInSystemWrapper(rs);

        return null;
    }

    /// <summary>
    /// Reads the references of the annotation's dimension and keeps each element id once, in
    /// first-seen order. The duplicate check is a linear list scan.
    /// </summary>
    public static List<ElementId> GetElementIdsRefdByMRA(this MultiReferenceAnnotation mra)
    {
        var list = new List<ElementId>();
        foreach (Reference r in (mra.Document.GetElement(mra.DimensionId) as Dimension).References)
            if (!list.Contains(r.ElementId))
                list.Add(r.ElementId);

        return list;
    }
}

internal class RebarWrapper : IRebarCommon
{
    /// <summary>
    /// The wrapped element is fixed at construction and is the target of every forwarded member.
    /// </summary>
    private readonly Rebar rebar;

    public RebarWrapper(Rebar rebar)
    {
        this.rebar = rebar;
    }

    /// <summary>
    /// The position count is writable through this wrapper and passes straight to the rebar.
    /// </summary>
    public int NumberOfBarPositions { get => rebar.NumberOfBarPositions; set => rebar.NumberOfBarPositions = value; }
    public int Quantity => rebar.Quantity;
    /// <summary>
    /// A shape-driven rebar's normal comes from its shape-driven accessor, not from the element
    /// itself.
    /// </summary>
    public XYZ Normal => rebar.GetShapeDrivenAccessor().Normal;

    public bool CanApplyPresentationMode(View view)
    {
        return rebar.CanApplyPresentationMode(view);
    }

    public bool HasPresentationOverrides(View view)
    {
        return rebar.HasPresentationOverrides(view);
    }

    public RebarPresentationMode GetPresentationMode(View view)
    {
        return rebar.GetPresentationMode(view);
    }

    /// <summary>
    /// The bar index passes through unchanged, so its valid range is whatever the rebar accepts.
    /// </summary>
    public bool IsBarHidden(View view, int barIndex)
    {
        return rebar.IsBarHidden(view, barIndex);
    }

    public void SetBarHiddenStatus(View view, int barIndex, bool hide)
    {
        rebar.SetBarHiddenStatus(view, barIndex, hide);
    }

    public void SetPresentationMode(View view, RebarPresentationMode mode)
    {
        rebar.SetPresentationMode(view, mode);
    }

    public bool IsUnobscuredInView(View view)
    {
        return rebar.IsUnobscuredInView(view);
    }

    public void SetUnobscuredInView(View view, bool unobscured)
    {
        rebar.SetUnobscuredInView(view, unobscured);
    }
}

internal class RebarInSystemWrapper : IRebarCommon
{
    private readonly RebarInSystem rebar;

    public RebarInSystemWrapper(RebarInSystem rebar)
    {
        this.rebar = rebar;
    }

    /// <summary>
    /// Read-only here: for rebar in a system the count is exposed only for reading.
    /// </summary>
    public int NumberOfBarPositions => rebar.NumberOfBarPositions;
    public int Quantity => rebar.Quantity;
    /// <summary>
    /// Rebar in a system exposes its normal directly.
    /// </summary>
    public XYZ Normal => rebar.Normal;

    public bool CanApplyPresentationMode(View view)
    {
        return rebar.CanApplyPresentationMode(view);
    }

    public bool HasPresentationOverrides(View view)
    {
        return rebar.HasPresentationOverrides(view);
    }

    public RebarPresentationMode GetPresentationMode(View view)
    {
        return rebar.GetPresentationMode(view);
    }

    public bool IsBarHidden(View view, int barIndex)
    {
        return rebar.IsBarHidden(view, barIndex);
    }

    public void SetBarHiddenStatus(View view, int barIndex, bool hide)
    {
        rebar.SetBarHiddenStatus(view, barIndex, hide);
    }

    public void SetPresentationMode(View view, RebarPresentationMode mode)
    {
        rebar.SetPresentationMode(view, mode);
    }

    public bool IsUnobscuredInView(View view)
    {
        return rebar.IsUnobscuredInView(view);
    }

    public void SetUnobscuredInView(View view, bool unobscured)
    {
        rebar.SetUnobscuredInView(view, unobscured);
    }
}
