using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Structure;
using JetBrains.Annotations;

namespace DalriVio.Core.ConstrainedRebar
{
    /// <summary>
    /// ConstraintTargetRebarRebarPlane
    /// </summary>
    
    internal class ConstraintTargetRebarRebarPlane : ConstraintTargetRebar
    {
        internal ConstraintTargetRebarRebarPlane(Rebar rebar) :
            base(rebar, TargetRebarConstraintType.eRebarPlane)
        {
            // The plane faces against the distribution direction and passes through the first bar
            // line's origin.
            Plane = Plane.CreateByNormalAndOrigin(distrDir.Negate(), lines[0].Origin);
        }
        /// <summary>
        /// Half the bar model diameter, so clearance is measured to the bar surface rather than its
        /// centreline.
        /// </summary>
        public override double OwnClearSpacing => BendData.BarModelDiameter / 2;
    }

    internal class ConstraintTargetRebarStart : ConstraintTargetRebar
    {
        internal ConstraintTargetRebarStart(Rebar rebar) :
            base(rebar, TargetRebarConstraintType.eStart)
        {
            XYZ start = ((Curve)lines[0]).GetEndPoint(0);
            XYZ dir = lines[0].Direction;
            // Only the start hook angle is checked here.
            if (BendData.HookAngle0 > 0)
            {
                // Maintain Clear Bar Spacing shall always be disabled for hooks.
                UseClearBarSpacing = false;

                // For those hooks with a hook angle below 45, their extensions are measured from the start point of the hook.
                // For the other hooks, the hook extensions are measured from the apex of the hook path.
                Offset = (BendData.HookBendRadius + BendData.BarModelDiameter) *
                         Math.Tan(Math.Min(0.5 * BendData.HookAngle0, 45) *
                                  Math.PI / 180);
                // The start point moves back along the bar by the hook offset, so the plane sits
                // where the extension is measured from.
                start -= dir * Offset;
            }
            Plane = Plane.CreateByNormalAndOrigin(dir, start);
        }
    }

    internal class HostGeomData
    {
        internal IEnumerable<ConstraintTargetFace> Targets { get; }
        internal List<Element> ConcealingElements { get; }
        public HostGeomData(Element host)
        {
            Targets = Array.Empty<ConstraintTargetFace>();
            ConcealingElements = new List<Element>();
            IList<Reference> exposedFaces = RebarHostData.GetRebarHostData(host).GetExposedFaces();
            // Exposed faces that do not resolve to a planar face are dropped, so curved faces
            // never become targets.
            Targets = exposedFaces.Select(x => new ConstraintTargetFace(host.Document, x)).Where(x => x.PlanarFace != null)!;
            if (host.Location is LocationCurve lcHost)
            {
                List<int> joins = new List<int>();
                if (host is Wall wall)
                {
                    // Only ends 0 and 1 are checked, and only ends that allow joins are searched
                    // for concealing elements.
                    for (int i = 0; i < 2; i++)
                    {
                        if (WallUtils.IsWallJoinAllowedAtEnd(wall, i))
                        {
                            joins.Add(i);
                        }
                    }

                    // Foundations that depend on the wall can hide its bars even though they are
                    // not joined at an end.
                    foreach (ElementId joinedId in wall.GetDependentElements(new ElementCategoryFilter(BuiltInCategory.OST_StructuralFoundation)))
                    {
                        ConcealingElements.Add(host.Document.GetElement(joinedId));
                    }
                }
                else if (host is FamilyInstance fi && fi.Category.Id.AreEqual(new ElementId(BuiltInCategory.OST_StructuralFraming)) && fi.StructuralMaterialType == StructuralMaterialType.Concrete)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        if (StructuralFramingUtils.IsJoinAllowedAtEnd(fi, i))
                        {
                            joins.Add(i);
                        }
                    }
                }

                foreach (int end in joins)
                {
                    foreach (Element element in lcHost.get_ElementsAtJoin(end))
                    {
                        // The host itself and elements already collected are skipped, so the list
                        // holds no duplicates.
                        if (!element.Id.AreEqual(host.Id) && !ConcealingElements.Contains(element))
                        {
                            ConcealingElements.Add(element);
                        }
                    }
                }
            }
            // A wall foundation is hidden by its wall, which is added unless an end join already
            // found it.
            if (host is WallFoundation wallFoundation && !ConcealingElements.Any(x => x.Id.AreEqual(wallFoundation.WallId)))
            {
                ConcealingElements.Add(host.Document.GetElement(wallFoundation.WallId));
            }
            // Geometry joins come last and keep only elements that are valid rebar hosts and not
            // already in the list.
            ConcealingElements.AddRange(JoinGeometryUtils.GetJoinedElements(host.Document, host).Where(x => !ConcealingElements.Any(y => y.Id.AreEqual(x))).Select(host.Document.GetElement).Where(RebarHostData.IsValidHost).ToList());
        }
    }
}
