/*
 * Captures the active view's camera in Save and reapplies it in Restore. The saved state is the
 * view direction, the up direction, the centre of the zoom rectangle and a half-extent. Save must
 * run first; until then, scale is zero and Restore does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DalriVio.Core;

internal class ViewCameraManager {
    private readonly UIDocument uidoc;
    private double scale;
    private XYZ eyePosition, upDirection, forwardDirection;

    public ViewCameraManager(UIDocument uidoc) {
        this.uidoc = uidoc;
    }

    internal void Save() {
        View avw = uidoc.ActiveView;
        forwardDirection = (avw is View3D v3) ? v3.GetOrientation().ForwardDirection : avw.ViewDirection;
        upDirection = avw.UpDirection;
        // The active view must be open as a UI view, otherwise corners is null and the indexing
        // below fails.
        IList<XYZ> corners = uidoc.GetOpenUIViews().FirstOrDefault(t => t.ViewId == avw.Id)?.GetZoomCorners();
        double x = (corners[0].X + corners[1].X) / 2;
        double y = (corners[0].Y + corners[1].Y) / 2;
        double z = (corners[0].Z + corners[1].Z) / 2;
        eyePosition = new XYZ(x, y, z);
        XYZ diff = corners[0] - corners[1];
        double halfHeight = 0.5 * Math.Abs(diff.DotProduct(upDirection));
        double halfWidth = 0.5 * Math.Abs(diff.DotProduct(forwardDirection.CrossProduct(upDirection)));
        // With corners (0,0,0) and (10,6,0), up along Y and right along X, halfHeight is 3 and
        // halfWidth is 5, so scale is 3.
        scale = Math.Min(halfHeight, halfWidth);
    }

    internal void Restore() {
        if (scale == 0) {
            return;
        }

        View avw = uidoc.ActiveView;

        // Locked 3D views keep their orientation. Perspective views return after being reoriented,
        // skipping the zoom step.
        if (avw is View3D view3D && !view3D.IsLocked) {
            view3D.SetOrientation(new ViewOrientation3D(eyePosition, upDirection, forwardDirection));
            if (view3D.IsPerspective) {
                return;
            }
        }

        // Calculate new corners based on the saved values.
        XYZ p1 = eyePosition - upDirection * scale + avw.RightDirection * scale;
        // Together with p1, this spans a square of side 2 × scale centred on the saved eye
        // position.
        XYZ p2 = eyePosition + upDirection * scale - avw.RightDirection * scale;
        
        // Use the view's built-in method to set the zoom corners.
        uidoc.GetOpenUIViews()
            .FirstOrDefault(t => t.ViewId == uidoc.ActiveView.Id)?.ZoomAndCenterRectangle(p1, p2);
        uidoc.UpdateAllOpenViews();
    }
}
