/*
 * Holds the settings for a dialog that creates rebar driven by constraints: bar type, style,
 * layout, count or spacing, partition, and per-end hook type, composer choice and fixed length.
 * The Document constructor fills the bar type, hook type and partition lists. UseSelection copies
 * settings from an existing Rebar and infers the composers and fixed lengths from its constraint
 * handles. UsePrevious copies settings from an earlier instance. While AreEndsDifferent is false,
 * the change handlers mirror start values onto the finish end. Ok, Cancel and Pick record in
 * Result which command closed the window.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalriVio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DalriVio.RevitUI;
using ConstrainedRebar = DalriVio.Core.ConstrainedRebar;

namespace DalriVio.ViewModels
{
    public partial class CreateByConstraintsViewModel : ObservableObject
    {
        /// <summary>
        /// Leaves BarTypes, HookTypes and LengthStrConverter unset.
        /// </summary>
        public CreateByConstraintsViewModel() { }

        public CreateByConstraintsViewModel(Document doc)
        {
            // Keys are element ids converted with ToLong, inserted in name order using
            // AlphaNumericComparer.
            BarTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarBarType))
                .OrderBy(x => x.Name, new AlphaNumericComparer())
                .ToDictionary(x => x.Id.ToLong(), x => x.Name);
            // FirstOrDefault gives 0 when the document has no bar types, and UsePrevious treats 0
            // as "no bar type".
            BarType = BarTypes.Keys.FirstOrDefault();

            foreach (var hookType in new FilteredElementCollector(doc).OfClass(typeof(RebarHookType))
                .OrderBy(x => x.Name, new AlphaNumericComparer()).Cast<RebarHookType>())
            {
                // Only Standard-style hooks go to the standard list; every other style goes to the
                // stirrup list.
                if (hookType.Style == RebarStyle.Standard)
                    standardHookTypes.Add(hookType.Id.ToLong(), hookType.Name);
                else
                    stirrupHookTypes.Add(hookType.Id.ToLong(), hookType.Name);
            }
            // Style starts at 0, so the standard list is shown first; OnStyleChanged swaps lists
            // later.
            HookTypes = standardHookTypes;

            // Partitions is static, so each constructor call replaces the list for all instances;
            // the as-cast yields null if the sequences are not a List<string>.
            Partitions = NumberingSchema.GetNumberingSchema(doc,
                NumberingSchemaTypes.StructuralNumberingSchemas.Rebar).GetNumberingSequences() as List<string>;

            LengthStrConverter = new LengthStringConverter { Units = doc.GetUnits() };

            DocPath = doc.PathName;
        }

        /// <summary>
        /// Indexes Styles, with 0 for Standard and 1 for Stirrup; UseSelection casts the shape's
        /// RebarStyle to this int.
        /// </summary>
        [ObservableProperty] public int style;

        /// <summary>
        /// Both lists start with a -1 "None" entry, so -1 stays valid after a style switch and
        /// means no hook.
        /// </summary>
        private readonly Dictionary<long, string> standardHookTypes = new() { { -1, "None" } };
        private readonly Dictionary<long, string> stirrupHookTypes = new() { { -1, "None" } };

        /// <summary>
        /// Indexes Layouts, so the default 2 selects "MaximumSpacing"; UseSelection stores
        /// RebarLayoutRule cast to int here.
        /// </summary>
        [ObservableProperty] public int layout = 2;

        [ObservableProperty] public bool areEndsDifferent;

        /// <summary>
        /// Indexes Composers; value 2 forces AreEndsDifferent to false through the change handlers.
        /// </summary>
        [ObservableProperty] public int startComposer;

        [ObservableProperty] public int finishComposer;

        [ObservableProperty] public Dictionary<long, string> hookTypes;

        [ObservableProperty] public long startHookType = -1;

        [ObservableProperty] public long finishHookType = -1;

        [ObservableProperty] public double startFixedLength = 1.9685039370078738;

        [ObservableProperty] public double finishFixedLength = 1.9685039370078738;

        public long BarType { get; set; }

        public int Number { get; set; } = 2;

        public string Partition { get; set; }

        public double Spacing { get; set; } = 0.9842519685039369;

        public LengthStringConverter LengthStrConverter { get; set; }

        /// <summary>
        /// Static and shared by every instance.
        /// </summary>
        public static List<string> Partitions { get; set; }

        public static List<string> Layouts { get; } = new() { "RebarAlongLine", "FixedNumber", "MaximumSpacing", "NumberWithSpacing", "ArrayLength" };

        public static List<string> Styles { get; } = new() { "Standard", "Stirrup" };

        public static List<string> Composers { get; } = new() { "By start location", "By finish location", "By ends" };

        public Dictionary<long, string> BarTypes { get; set; }

        public string DocPath { get; private set; }

        /// <summary>
        /// Null until Ok, Cancel or Pick runs; the caller compares it with those generated commands
        /// after the window closes.
        /// </summary>
        public IRelayCommand Result { get; private set; }

        internal void UseSelection(Rebar rebar)
        {
            BarType = rebar.GetTypeId().ToLong();

            // Partition is read from the rebar's partition parameter.
            Partition = rebar.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM).AsString();

            var shape = rebar.Document.GetElement(rebar.GetShapeId()) as RebarShape;
            Style = (int)shape.RebarStyle;
            Layout = (int)rebar.LayoutRule;
            // Number is only read for layouts that have a bar count; for the others the current
            // value is kept.
            if (Layout == (int)RebarLayoutRule.Single ||
                Layout == (int)RebarLayoutRule.FixedNumber ||
                Layout == (int)RebarLayoutRule.NumberWithSpacing)
                Number = rebar.NumberOfBarPositions;
            // Spacing is likewise only read for spacing-based layouts.
            if (Layout == (int)RebarLayoutRule.MaximumSpacing ||
                Layout == (int)RebarLayoutRule.NumberWithSpacing ||
                Layout == (int)RebarLayoutRule.MinimumClearSpacing)
                Spacing = rebar.MaxSpacing;

            // Hook ids are read for bar end 0 (start) and end 1 (finish).
            StartHookType = rebar.GetHookTypeId(0).ToLong();
            FinishHookType = rebar.GetHookTypeId(1).ToLong();

            var manager = rebar.GetRebarConstraintsManager();
            var handles = manager.GetAllHandles();
            // Slot 0 holds the start handle, slot k+1 the edge with number k, and the last slot
            // the end handle. For example, three edge handles give [start, e0, e1, e2, end].
            var targets = new ConstrainedRebar.ConstraintTarget[2 + handles.Count(x => x.GetHandleType() == RebarHandleType.Edge)];
            // Only the two end constraints are kept, because the fixed-length sign below needs
            // them.
            var constraints = new RebarConstraint[2];
            foreach (var handle in handles)
            {
                var constraint = manager.GetCurrentConstraintOnHandle(handle);
                // Stays null when the handle is unconstrained or its constraint targets neither a
                // host face, a cover nor another rebar.
                ConstrainedRebar.ConstraintTarget target = default;
                if (constraint is not null)
                {
                    if (constraint.IsToHostFaceOrCover())
                        target = new ConstrainedRebar.ConstraintTargetFace(constraint.GetTargetElement().Document, constraint.GetTargetHostFaceReference());
                    else if (constraint.IsToOtherRebar())
                    {
                        var targetRebar = constraint.GetTargetElement() as Rebar;
                        // For BarBend the bend number is passed relative to the edge number.
                        target = constraint.GetTargetRebarConstraintType() switch
                        {
                            TargetRebarConstraintType.StartOfBar =>
                                new ConstrainedRebar.ConstraintTargetRebarStart(targetRebar),
                            TargetRebarConstraintType.EndOfBar =>
                                new ConstrainedRebar.ConstraintTargetRebarEnd(targetRebar),
                            TargetRebarConstraintType.RebarPlane =>
                                new ConstrainedRebar.ConstraintTargetRebarRebarPlane(targetRebar),
                            TargetRebarConstraintType.OutOfPlaneExtent =>
                                new ConstrainedRebar.ConstraintTargetRebarOutOfPlane(targetRebar),
                            TargetRebarConstraintType.Edge =>
                                new ConstrainedRebar.ConstraintTargetRebarEdge(targetRebar, constraint.GetTargetRebarEdgeNumber()),
                            TargetRebarConstraintType.BarBend =>
                                new ConstrainedRebar.ConstraintTargetRebarBarBend(targetRebar, constraint.GetTargetRebarEdgeNumber(), constraint.GetTargetRebarBendNumber() - constraint.GetTargetRebarEdgeNumber()),
                            TargetRebarConstraintType.HookBend =>
                                new ConstrainedRebar.ConstraintTargetRebarHookBend(targetRebar, constraint.GetTargetRebarHookBarEnd()),
                            _ => throw new InvalidOperationException("Unknown target rebar constraint type"),
                        };
                    }
                }

                switch (handle.GetHandleType())
                {
                    case RebarHandleType.StartOfBar:
                        targets[0] = target;
                        constraints[0] = constraint;
                        break;
                    case RebarHandleType.Edge:
                        targets[handle.GetEdgeNumber() + 1] = target;
                        break;
                    case RebarHandleType.EndOfBar:
                        targets[^1] = target;
                        constraints[1] = constraint;
                        break;
                }
            }

            var comparer = new ConstrainedRebar.ConstraintTarget.Comparer();
            // Sets composer 2 when the start matches the last edge and the first edge matches the
            // end; this needs at least three edges. The early return leaves AreEndsDifferent and
            // the fixed lengths unchanged.
            if (targets.Length >= 5 && targets[0] is not null && targets[1] is not null && targets[^2] is not null && targets[^1] is not null)
            {
                if (comparer.Equals(targets[0], targets[^2]) && comparer.Equals(targets[1], targets[^1]))
                {
                    StartComposer = 2;
                    return;
                }
            }

            // Requires at least one edge handle between the two ends.
            if (targets.Length >= 3)
            {
                AreEndsDifferent = true;

                // The start is compared with targets[2], which is edge number 1. If either target
                // is null, the previous composer value is kept.
                if (targets[0] is not null && targets[2] is not null)
                    StartComposer = comparer.Equals(targets[0], targets[2]) ? 1 : 0;

                // The end is compared with the second-to-last edge in the same way.
                if (targets[^1] is not null && targets[^3] is not null)
                    FinishComposer = comparer.Equals(targets[^1], targets[^3]) ? 1 : 0;

                // Fixed lengths are only measured when an end uses composer 1.
                if (StartComposer == 1 || FinishComposer == 1)
                {
                    // Cast throws if any driving curve is not a Line. The indexing below needs at
                    // least two lines.
                    var drivingLines = rebar.GetShapeDrivenAccessor().ComputeDrivingCurves().Cast<Line>().ToList();
                    var d = rebar.GetBendData().BarModelDiameter;
                    var r = rebar.GetBendData().BendRadius;

                    for (int end = 0; end <= 1; end++)
                    {
                        // An end without a constraint has no target to measure from.
                        if (constraints[end] is null) continue;

                        // start is the free end of the end segment, and vertex is where that
                        // segment joins its neighbour.
                        var start = end == 0 ? drivingLines[0].GetEndPoint(0) : drivingLines.Last().GetEndPoint(1);
                        var vertex = end == 0 ? drivingLines[0].GetEndPoint(1) : drivingLines.Last().GetEndPoint(0);

                        // d2 points from the vertex toward the free end, and d1 points along the
                        // neighbour toward the vertex. n therefore bisects the corner, pointing
                        // into it.
                        var d1 = end == 0 ? drivingLines[1].Direction.Negate() : drivingLines[^2].Direction;
                        var d2 = end == 0 ? drivingLines[0].Direction.Negate() : drivingLines.Last().Direction;
                        var n = (d1.Negate() + d2).Normalize();

                        double sign;
                        // Cover and face distances give the sign directly. Otherwise the sign
                        // comes from d2 against the end's own target, which is slot 0 for end 0
                        // and the last slot for end 1.
                        if (constraints[end].IsToCover())
                            sign = -Math.Sign(constraints[end].GetDistanceToTargetCover());
                        else if (constraints[end].IsFixedDistanceToHostFace())
                            sign = -Math.Sign(constraints[end].GetDistanceToTargetHostFace());
                        else
                            sign = -Math.Sign(d2.DotProduct(targets[end * (targets.Length - 1)].Normal));

                        // angle is pi minus the corner's interior angle. For example, a
                        // right-angle bend gives pi/2, so it takes the else branch.
                        var angle = d2.AngleTo(d1);
                        double length;
                        if (angle > Math.PI / 2)
                        {
                            // Acute corner: the bend centre sits along the bisector at (r + d/2) /
                            // sin(interior/2). The length projects onto d2 and adds r + d to reach
                            // the outer face of the bend.
                            var center = vertex + n * ((r + d / 2) / Math.Sin((Math.PI - angle) / 2));
                            length = (start - center).DotProduct(d2) + r + d;
                        }
                        else
                        {
                            // Right or obtuse corner: the point lies outside the vertex at d/2 /
                            // sin(interior/2), where the outer bar faces meet. The length is the
                            // straight distance from the free end to it.
                            var center = vertex + n.Negate() * (d / 2 / Math.Cos(angle / 2));
                            length = (start - center).GetLength();
                        }

                        if (end == 0)
                            StartFixedLength = sign * length;
                        else
                            FinishFixedLength = sign * length;
                    }
                }

                // Ends are treated as linked again when the composers match and the lengths agree
                // within Tolerances.Vertex.
                if (StartComposer == FinishComposer && Math.Abs(StartFixedLength - FinishFixedLength) <= Tolerances.Vertex)
                    AreEndsDifferent = false;
            }
        }

        internal void UsePrevious(CreateByConstraintsViewModel prev)
        {
            // Setting Style first runs OnStyleChanged, which picks the hook list for that style
            // and resets both hooks to -1 before the checks below. AreEndsDifferent is copied
            // before the start values so that start-to-finish mirroring follows the previous
            // linkage.
            Style = prev.Style;
            Layout = prev.Layout;
            Number = prev.Number;
            Spacing = prev.Spacing;
            Partition = prev.Partition;
            AreEndsDifferent = prev.AreEndsDifferent;
            StartComposer = prev.StartComposer;
            FinishComposer = prev.FinishComposer;
            StartFixedLength = prev.StartFixedLength;
            FinishFixedLength = prev.FinishFixedLength;

            // Bar and hook ids are kept only if they exist in this document's lists.
            if (prev.BarType != 0 && BarTypes.ContainsKey(prev.BarType))
                BarType = prev.BarType;

            if (HookTypes.ContainsKey(prev.StartHookType))
                StartHookType = prev.StartHookType;
            if (HookTypes.ContainsKey(prev.FinishHookType))
                FinishHookType = prev.FinishHookType;
        }

        /// <summary>
        /// Runs after AreEndsDifferent is toggled. When the ends become linked, composer 2 drops to
        /// 0 and the finish copies the start. When they become unlinked, composer 2 is cleared on
        /// both ends because it needs linked ends.
        /// </summary>
        [RelayCommand]
        private void ToggleEndsLinkedUsingStart()
        {
            if (!AreEndsDifferent)
            {
                if (StartComposer == 2) StartComposer = 0;

                FinishComposer = StartComposer;
                FinishHookType = StartHookType;
                FinishFixedLength = StartFixedLength;
            }
            else
            {
                if (FinishComposer == 2)
                {
                    StartComposer = 0;
                    FinishComposer = 0;
                }
            }
        }

        [RelayCommand]
        private void ToggleEndsLinkedUsingFinish()
        {
            // No finish-side change handlers exist, so the start copies the finish here
            // explicitly.
            if (!AreEndsDifferent)
            {
                StartComposer = FinishComposer;
                StartHookType = FinishHookType;
                StartFixedLength = FinishFixedLength;
            }
            else
            {
                if (FinishComposer == 2)
                {
                    StartComposer = 0;
                    FinishComposer = 0;
                }
            }
        }

        [RelayCommand]
        private void Ok(Window window)
        {
            // Result stores the generated command itself, so the caller can tell which button
            // closed the window.
            Result = OkCommand;
            window.Close();
        }

        [RelayCommand]
        private void Cancel(Window window)
        {
            Result = CancelCommand;
            window.Close();
        }

        [RelayCommand]
        private void Pick(Window window)
        {
            Result = PickCommand;
            window.Close();
        }

        partial void OnStyleChanged(int value)
        {
            // Hook ids from one list are not valid in the other, so both ends reset to -1.
            HookTypes = value == 0 ? standardHookTypes : stirrupHookTypes;
            StartHookType = -1;
            FinishHookType = -1;
        }

        partial void OnStartComposerChanged(int value)
        {
            // The mirrored setter on the other end calls back with the same value; the toolkit
            // raises no change for an equal value, so the two handlers do not loop.
            if (value == 2) AreEndsDifferent = false;
            if (!AreEndsDifferent) FinishComposer = value;
        }

        partial void OnFinishComposerChanged(int value)
        {
            if (value == 2) AreEndsDifferent = false;
            if (!AreEndsDifferent) StartComposer = value;
        }

        partial void OnStartHookTypeChanged(long value)
        {
            // Only start changes mirror to the finish; finish hook and length changes do not flow
            // back.
            if (!AreEndsDifferent) FinishHookType = value;
        }

        partial void OnStartFixedLengthChanged(double value)
        {
            if (!AreEndsDifferent) FinishFixedLength = value;
        }
    }
}
