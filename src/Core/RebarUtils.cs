/*
 * Gives Rebar and RebarInSystem elements one shared IRebarCommon form. Callers can then read bar
 * counts and normals and change per-view presentation, hidden bars and unobscured state without
 * branching on the element type. ExtractRebarInterface picks the wrapper, and each wrapper
 * forwards every call unchanged to the element it holds. GetElementIdsRefdByMRA lists the elements
 * that a multi-reference annotation points to through its dimension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace DalriVio.Core;

internal static class RebarUtils {
    /// <summary>
    /// Returns null for any element that is neither a Rebar nor a RebarInSystem, so callers must
    /// check the result before using it.
    /// </summary>
    internal static IRebarCommon ExtractRebarInterface(this Element element) {
        if (element is Rebar rebar) {
            return new RebarWrapper(rebar);
        }

        if (element is RebarInSystem rebarInSystem) {
            return new RebarInSystemWrapper(rebarInSystem);
        }

        return null;
    }

    public static List<ElementId> GetElementIdsRefdByMRA(this MultiReferenceAnnotation mra) {
        // The annotation's element references are held on its dimension, so the dimension is
        // fetched from the document first.
        Dimension dim = mra.Document.GetElement(mra.DimensionId) as Dimension;
        List<ElementId> result = new();

        foreach (Reference reference in dim.References) {
            // Keeps each id once, in first-seen order, so two references to the same bar give a
            // single entry. Contains scans the whole list, so the cost grows with the square of
            // the reference count.
            if (!result.Contains(reference.ElementId))
                result.Add(reference.ElementId);
        }

        return result;
    }
}

/// <summary>
/// Holds the Rebar it was built with and passes each member straight through to it.
/// </summary>
internal class RebarWrapper : IRebarCommon {
    private readonly Rebar rebar;

    public RebarWrapper(Rebar rebar) {
        this.rebar = rebar;
    }

    /// <summary>
    /// Writes go directly to the Rebar. RebarInSystemWrapper exposes only a getter for this count.
    /// </summary>
    public int NumberOfBarPositions {
        get => rebar.NumberOfBarPositions;
        set => rebar.NumberOfBarPositions = value;
    }

    public int Quantity => rebar.Quantity;

    /// <summary>
    /// Read through the shape-driven accessor of the bar, whereas RebarInSystem exposes Normal
    /// directly.
    /// </summary>
    public XYZ Normal => rebar.GetShapeDrivenAccessor().Normal;

    public bool CanApplyPresentationMode(View view) {
        return rebar.CanApplyPresentationMode(view);
    }

    public bool HasPresentationOverrides(View view) {
        return rebar.HasPresentationOverrides(view);
    }

    public RebarPresentationMode GetPresentationMode(View view) {
        return rebar.GetPresentationMode(view);
    }

    public bool IsBarHidden(View view, int barIndex) {
        return rebar.IsBarHidden(view, barIndex);
    }

    public void SetBarHiddenStatus(View view, int barIndex, bool hide) {
        rebar.SetBarHiddenStatus(view, barIndex, hide);
    }

    public void SetPresentationMode(View view, RebarPresentationMode mode) {
        rebar.SetPresentationMode(view, mode);
    }

    public bool IsUnobscuredInView(View view) {
        return rebar.IsUnobscuredInView(view);
    }

    public void SetUnobscuredInView(View view, bool unobscured) {
        rebar.SetUnobscuredInView(view, unobscured);
    }
}

/// <summary>
/// Same forwarding as RebarWrapper, but over a RebarInSystem.
/// </summary>
internal class RebarInSystemWrapper : IRebarCommon {
    private readonly RebarInSystem rebar;

    public RebarInSystemWrapper(RebarInSystem rebar) {
        this.rebar = rebar;
    }

    public int NumberOfBarPositions => rebar.NumberOfBarPositions;

    public int Quantity => rebar.Quantity;

    public XYZ Normal => rebar.Normal;

    public bool CanApplyPresentationMode(View view) {
        return rebar.CanApplyPresentationMode(view);
    }

    public bool HasPresentationOverrides(View view) {
        return rebar.HasPresentationOverrides(view);
    }

    public RebarPresentationMode GetPresentationMode(View view) {
        return rebar.GetPresentationMode(view);
    }

    public bool IsBarHidden(View view, int barIndex) {
        return rebar.IsBarHidden(view, barIndex);
    }

    public void SetBarHiddenStatus(View view, int barIndex, bool hide) {
        rebar.SetBarHiddenStatus(view, barIndex, hide);
    }

    public void SetPresentationMode(View view, RebarPresentationMode mode) {
        rebar.SetPresentationMode(view, mode);
    }

    public bool IsUnobscuredInView(View view) {
        return rebar.IsUnobscuredInView(view);
    }

    public void SetUnobscuredInView(View view, bool unobscured) {
        rebar.SetUnobscuredInView(view, unobscured);
    }
}
