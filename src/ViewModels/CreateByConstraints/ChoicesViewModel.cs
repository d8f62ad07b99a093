/*
 * Holds the user's choices for creating link and lace rebar by constraints: bar type, style,
 * layout and end settings for each bar, plus the target lists the constraints point at. Init seeds
 * every setting from a previous instance or from defaults. LoadChoicesFromCommandData then
 * overlays values stored in command parameters, and keeps the current value wherever a stored name
 * or type is not found among the current options. The six target collections are gathered in
 * AllTargets, and the first one whose SelIndex is not -1 is the active collection that picking
 * fills and that AutoComplete and RestoreAllPreviousTargets work around.
 */
using DalriVio.RevitUI;
using DalriVio.Core;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB.Structure;

namespace DalriVio.ViewModels.CreateByConstraints
{
    public class ChoicesViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as a fresh instance, so Host is not null unless a caller assigns null.
        /// </summary>
        private HostViewModel host = new HostViewModel();

        /// <summary>
        /// Init overwrites this start value with the previous choice or false, so true only holds
        /// until Init runs.
        /// </summary>
        private bool useLace = true;
        private bool useLongest;

        private string laceStandardSegmentName;

        public event PropertyChangedEventHandler PropertyChanged;

        public RebarViewModel Link { get; set; } = new RebarViewModel();

        public RebarViewModel Lace { get; set; } = new RebarViewModel();

        public AddShapeTargetObserveableCollection AddStart { get; set; } = new AddShapeTargetObserveableCollection();
        public AddShapeTargetObserveableCollection AddEnd { get; set; } = new AddShapeTargetObserveableCollection();
        public LinkShapeTargetObserveableCollection ShapeTargets { get; set; } = new LinkShapeTargetObserveableCollection();
        public LinkDistrTargetObserveableCollection DistrTargets { get; set; } = new LinkDistrTargetObserveableCollection();
        public LaceStartTargetObserveableCollection LaceStartTargets { get; set; } = new LaceStartTargetObserveableCollection();
        public LaceEndTargetObserveableCollection LaceEndTargets { get; set; } = new LaceEndTargetObserveableCollection();
        public HostViewModel Host { get => host; set => SetProperty(ref host, value); }
        /// <summary>
        /// Recomputed on each read, in AllTargets order, so changing any SelIndex changes the
        /// result; null when every collection has SelIndex -1.
        /// </summary>
        public TargetObserveableCollection SelectedTargets =>
            AllTargets.FirstOrDefault(x => x.SelIndex != -1);
        public List<TargetObserveableCollection> AllTargets { get; private set; }

        public string LaceStandardSegmentName { get => laceStandardSegmentName; set => SetProperty(ref laceStandardSegmentName, value); }

        public bool UseLace { get => useLace; set => SetProperty(ref useLace, value); }
        public bool UseLongest { get => useLongest; set => SetProperty(ref useLongest, value); }

        /// <summary>
        /// Plain public fields, unlike the properties above, so assigning them raises no
        /// PropertyChanged.
        /// </summary>
        public RebarPlaneData LinkShapePlane;

        public double LinkDistrLength;

        internal ChoicesViewModel()
        {
            // The order here decides which collection SelectedTargets returns if more than one has
            // a selection.
            AllTargets = new List<TargetObserveableCollection>
            {
                AddStart, ShapeTargets, AddEnd,
                DistrTargets, LaceStartTargets, LaceEndTargets,
            };

            // A change on either end of the link bar calls ShapeTargets.UpdateDefaults.
            Link.Ends.Start.PropertyChanged += ShapeTargets.UpdateDefaults;
            Link.Ends.End.PropertyChanged += ShapeTargets.UpdateDefaults;
        }

        /// <summary>
        /// Each value is copied from prev when given and otherwise set to a default. Bar types,
        /// styles and hooks are matched by name or type against the current options, falling back
        /// to the first option, so the instances come from the current option lists and not from
        /// prev.
        /// </summary>
        internal void Init(ChoicesViewModel prev)
        {

            var all = MainViewModel.Instance.Options;

            Link.BarType = all.RebarBarTypes.FirstOrDefault(x => x.Name == prev?.Link.BarType.Name)
                ?? all.RebarBarTypes.FirstOrDefault();
            Link.Style = all.RebarStyles.FirstOrDefault(x => x.Type == prev?.Link.Style.Type)
                ?? all.RebarStyles.First();
            Link.Layout.Rule = prev != null ? prev.Link.Layout.Rule : RebarLayoutViewRule.NumberWithSpacing;
            Link.Layout.Number = prev != null ? prev.Link.Layout.Number : 2;
            // Lengths are in feet, which is Revit's internal unit: 300 mm / 304.8 mm per foot ≈
            // 0.984 ft.
            Link.Layout.Spacing = prev != null ? prev.Link.Layout.Spacing : 300 / 304.8;
            Link.Ends.Start.IsDifferent = prev != null ? prev.Link.Ends.Start.IsDifferent : false;
            Link.Ends.Start.Option = prev != null ? prev.Link.Ends.Start.Option : RebarEndViewOption.Simple;
            // 600 mm / 304.8 ≈ 1.969 ft default length for an extra end segment.
            Link.Ends.Start.Length = prev != null ? prev.Link.Ends.Start.Length : 600 / 304.8;
            Link.Ends.Start.StandardHook = all.RebarStandardHookTypes.FirstOrDefault(x => x.Name == prev?.Link.Ends.Start.StandardHook.Name)
                ?? all.RebarStandardHookTypes.FirstOrDefault();
            Link.Ends.Start.StirrupHook = all.RebarStirrupHookTypes.FirstOrDefault(x => x.Name == prev?.Link.Ends.Start.StirrupHook.Name)
                ?? all.RebarStirrupHookTypes.FirstOrDefault();
            Link.Ends.End.IsDifferent = prev != null ? prev.Link.Ends.End.IsDifferent : false;
            Link.Ends.End.Option = prev != null ? prev.Link.Ends.End.Option : RebarEndViewOption.Simple;
            Link.Ends.End.Length = prev != null ? prev.Link.Ends.End.Length : 600 / 304.8;
            Link.Ends.End.StandardHook = all.RebarStandardHookTypes.FirstOrDefault(x => x.Name == prev?.Link.Ends.End.StandardHook.Name)
                ?? all.RebarStandardHookTypes.FirstOrDefault();
            Link.Ends.End.StirrupHook = all.RebarStirrupHookTypes.FirstOrDefault(x => x.Name == prev?.Link.Ends.End.StirrupHook.Name)
                ?? all.RebarStirrupHookTypes.FirstOrDefault();
            UseLongest = prev != null ? prev.UseLongest : false;
            // On a first run lace is off, overriding the true start value of the field.
            UseLace = prev != null ? prev.UseLace : false;

            Lace.BarType = all.RebarBarTypes.FirstOrDefault(x => x.Name == prev?.Lace.BarType.Name)
                ?? all.RebarBarTypes.FirstOrDefault();
            // The lace style is always the Standard style, whatever prev held.
            Lace.Style = all.RebarStyles.FirstOrDefault(x => x.Type == RebarViewStyle.Standard);
            Lace.Layout.Rule = prev != null ? prev.Lace.Layout.Rule : RebarLayoutViewRule.NumberWithSpacing;
            Lace.Layout.Number = prev != null ? prev.Lace.Layout.Number : 2;
            Lace.Layout.Spacing = prev != null ? prev.Lace.Layout.Spacing : 300 / 304.8;
            Lace.Ends.Start.IsDifferent = prev != null ? prev.Lace.Ends.Start.IsDifferent : false;
            Lace.Ends.Start.Option = prev != null ? prev.Lace.Ends.Start.Option : RebarEndViewOption.Simple;
            Lace.Ends.Start.Length = prev != null ? prev.Lace.Ends.Start.Length : 600 / 304.8;
            Lace.Ends.Start.StandardHook = all.RebarStandardHookTypes.FirstOrDefault(x => x.Name == prev?.Lace.Ends.Start.StandardHook.Name)
                ?? all.RebarStandardHookTypes.FirstOrDefault();
            Lace.Ends.Start.StirrupHook = all.RebarStirrupHookTypes.FirstOrDefault(x => x.Name == prev?.Lace.Ends.Start.StirrupHook.Name)
                ?? all.RebarStirrupHookTypes.FirstOrDefault();
            Lace.Ends.End.IsDifferent = prev != null ? prev.Lace.Ends.End.IsDifferent : false;
            Lace.Ends.End.Option = prev != null ? prev.Lace.Ends.End.Option : RebarEndViewOption.Simple;
            Lace.Ends.End.Length = prev != null ? prev.Lace.Ends.End.Length : 600 / 304.8;
            Lace.Ends.End.StandardHook = all.RebarStandardHookTypes.FirstOrDefault(x => x.Name == prev?.Lace.Ends.End.StandardHook.Name)
                ?? all.RebarStandardHookTypes.FirstOrDefault();
            Lace.Ends.End.StirrupHook = all.RebarStirrupHookTypes.FirstOrDefault(x => x.Name == prev?.Lace.Ends.End.StirrupHook.Name)
                ?? all.RebarStirrupHookTypes.FirstOrDefault();

            if (prev != null)
            {
                // ToList gives each collection a new list, but the entries are the same
                // TargetViewModel instances that prev holds.
                ShapeTargets.Previous = prev.ShapeTargets.ToList();
                DistrTargets.Previous = prev.DistrTargets.ToList();
                LaceStartTargets.Previous = prev.LaceStartTargets.ToList();
                LaceEndTargets.Previous = prev.LaceEndTargets.ToList();
            }

            // Clears every selection, then makes ShapeTargets the active collection, so
            // SelectedTargets returns it.
            AllTargets.ForEach(x => x.SelIndex = -1);
            ShapeTargets.SelIndex = 0;
        }

        /// <summary>
        /// Returns early on null data. Each part that is null in data leaves the settings Init
        /// already put in place.
        /// </summary>
        internal void LoadChoicesFromCommandData(Commands.CreateByConstraints.Parameters data)
        {
            var all = MainViewModel.Instance.Options;

            if (data == null)
                return;

            if (data.LinkShapeTargets != null)
            {
                // OfType drops null entries. Each target is wrapped through the parameterless
                // constructor, so IsReal stays false and the Data getter hands the stored target
                // back without writing an offset into it.
                ShapeTargets.Previous = data.LinkShapeTargets.OfType<ConstraintTarget>()
                    .Select(x => new TargetViewModel { Data = x }).ToList();
            }
            if (data.LinkDistrTargets != null)
            {
                DistrTargets.Previous = data.LinkDistrTargets.OfType<ConstraintTarget>()
                    .Select(x => new TargetViewModel { Data = x }).ToList();
            }
            // Lace targets are restored only when exactly two are stored: the first goes to the
            // start collection and the second to the end collection.
            if (data.LaceEndTargets != null && data.LaceEndTargets.Length == 2)
            {
                LaceStartTargets.Previous = new List<TargetViewModel> { new TargetViewModel { Data = data.LaceEndTargets[0] } };
                LaceEndTargets.Previous = new List<TargetViewModel> { new TargetViewModel { Data = data.LaceEndTargets[1] } };
            }

            // Parallel lists: index 0 is the link bar and index 1 the lace bar, so the loop below
            // handles both the same way.
            var rebarVM = new List<RebarViewModel> { Link, Lace };
            var rebarDM = new List<RebarData> { data.Link, data.Lace };

            // Lace is switched on exactly when lace data was stored.
            UseLace = data.Lace != null;

            for (int i = 0; i < 2; i++)
            {
                if (rebarDM[i] != null)
                {
                    if (rebarDM[i].Bar != null)
                    {
                        var barType = all.RebarBarTypes.FirstOrDefault(x => x.Name == rebarDM[i].Bar.Name);
                        if (barType != null)
                        {
                            rebarVM[i].BarType = barType;
                        }
                    }
                    if (rebarDM[i].Style != null)
                    {
                        // Matches on Data.Type of each style option, while Init matches on the
                        // option's own Type.
                        var style = all.RebarStyles.FirstOrDefault(x => x.Data.Type == rebarDM[i].Style.Type);
                        if (style != null)
                        {
                            rebarVM[i].Style = style;
                        }
                    }
                    if (rebarDM[i].Layout != null)
                    {
                        // The stored layout is converted and applied only when its rule is a key
                        // in LayoutRules; otherwise rule, number and spacing all keep their
                        // current values.
                        var layout = new RebarLayoutViewModel(rebarDM[i].Layout);
                        if (all.LayoutRules.ContainsKey(layout.Rule))
                        {
                            rebarVM[i].Layout.Rule = layout.Rule;

                            // Only the values the rule uses are copied. NumberWithSpacing takes
                            // both number and spacing, FixedNumber takes only number, and
                            // MaximumSpacing and MinimumClearSpacing take only spacing.
                            if (rebarVM[i].Layout.Rule == RebarLayoutViewRule.FixedNumber ||
                                rebarVM[i].Layout.Rule == RebarLayoutViewRule.NumberWithSpacing)
                            {
                                rebarVM[i].Layout.Number = layout.Number;
                            }
                            if (rebarVM[i].Layout.Rule == RebarLayoutViewRule.MaximumSpacing ||
                                rebarVM[i].Layout.Rule == RebarLayoutViewRule.NumberWithSpacing ||
                                rebarVM[i].Layout.Rule == RebarLayoutViewRule.MinimumClearSpacing)
                            {
                                rebarVM[i].Layout.Spacing = layout.Spacing;
                            }
                        }
                    }
                    if (rebarDM[i].Ends != null)
                    {
                        // Both ends start as different. They are set back to shared at the end of
                        // this block if the two ends turn out to be equal.
                        rebarVM[i].Ends.Start.IsDifferent = true;
                        rebarVM[i].Ends.End.IsDifferent = true;

                        if (rebarDM[i].Ends.Start?.Hook != null)
                        {
                            // The hook name is looked up in the list that matches the stored
                            // style, or the current one when none is stored; a stored hook of the
                            // other family is not found and leaves the current value.
                            if ((rebarDM[i].Style?.Type ?? rebarVM[i].Style.Type) == Core.RebarViewStyle.Standard)
                            {
                                var hook = all.RebarStandardHookTypes.FirstOrDefault(x => x.Name == rebarDM[i].Ends.Start.Hook.Name);
                                if (hook != null)
                                {
                                    rebarVM[i].Ends.Start.StandardHook = hook;
                                }
                            }
                            else
                            {
                                var hook = all.RebarStirrupHookTypes.FirstOrDefault(x => x.Name == rebarDM[i].Ends.Start.Hook.Name);
                                if (hook != null)
                                {
                                    rebarVM[i].Ends.Start.StirrupHook = hook;
                                }
                            }
                        }
                        if (rebarDM[i].Ends.End?.Hook != null)
                        {
                            if ((rebarDM[i].Style?.Type ?? rebarVM[i].Style.Type) == Core.RebarViewStyle.Standard)
                            {
                                var hook = all.RebarStandardHookTypes.FirstOrDefault(x => x.Name == rebarDM[i].Ends.End.Hook.Name);
                                if (hook != null)
                                {
                                    rebarVM[i].Ends.End.StandardHook = hook;
                                }
                            }
                            else
                            {
                                var hook = all.RebarStirrupHookTypes.FirstOrDefault(x => x.Name == rebarDM[i].Ends.End.Hook.Name);
                                if (hook != null)
                                {
                                    rebarVM[i].Ends.End.StirrupHook = hook;
                                }
                            }
                        }
                        // Loop data sets only the start option to Loop; the end option keeps its
                        // current value.
                        if (rebarDM[i].Ends is RebarEndsLoopData)
                        {
                            rebarVM[i].Ends.Start.Option = RebarEndViewOption.Loop;
                        }
                        else
                        {
                            if (rebarDM[i].Ends.Start != null)
                            {
                                if (rebarDM[i].Ends.Start is RebarEndExtraSegmentData extraSegment)
                                {
                                    rebarVM[i].Ends.Start.Option = RebarEndViewOption.ExtraSegment;
                                    rebarVM[i].Ends.Start.Length = extraSegment.Length;
                                }
                                else
                                {
                                    rebarVM[i].Ends.Start.Option = RebarEndViewOption.Simple;
                                }
                            }
                            if (rebarDM[i].Ends.End != null)
                            {
                                if (rebarDM[i].Ends.End is RebarEndExtraSegmentData extraSegment)
                                {
                                    rebarVM[i].Ends.End.Option = RebarEndViewOption.ExtraSegment;
                                    rebarVM[i].Ends.End.Length = extraSegment.Length;
                                }
                                else
                                {
                                    rebarVM[i].Ends.End.Option = RebarEndViewOption.Simple;
                                }
                            }
                        }
                        // Example: both ends Simple, with equal length and equal hooks, makes all
                        // four checks true, so both flags go back to false and the ends are shown
                        // as one shared setting.
                        if (rebarVM[i].Ends.End.Option == rebarVM[i].Ends.Start.Option &&
                            rebarVM[i].Ends.End.Length == rebarVM[i].Ends.Start.Length &&
                            rebarVM[i].Ends.End.StandardHook == rebarVM[i].Ends.Start.StandardHook &&
                            rebarVM[i].Ends.End.StirrupHook == rebarVM[i].Ends.Start.StirrupHook)
                        {
                            rebarVM[i].Ends.Start.IsDifferent = false;
                            rebarVM[i].Ends.End.IsDifferent = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the active selection first. If any distribution target is still empty, it calls
        /// ShapeTargets.Distribute. With lace on, empty lace targets then take the first and second
        /// distribution targets, which needs DistrTargets to hold at least two entries.
        /// </summary>
        internal void AutoComplete()
        {
            if (SelectedTargets != null)
            {
                SelectedTargets.SelIndex = -1;
            }
            if (DistrTargets.Any(x => x.Data == null))
            {
                ShapeTargets.Distribute();
            }
            if (UseLace)
            {
                if (LaceStartTargets[0].Data == null)
                {
                    // Puts the same TargetViewModel instance into both collections rather than a
                    // copy.
                    LaceStartTargets[0] = DistrTargets[0];
                }
                if (LaceEndTargets[0].Data == null)
                {
                    LaceEndTargets[0] = DistrTargets[1];
                }
            }
        }

        /// <summary>
        /// Does nothing without an active collection. Picks from AddStart or AddEnd grow the shape
        /// list and move the selection to ShapeTargets; picks for any other collection overwrite
        /// entries from the selected slot onward.
        /// </summary>
        internal void AddPickedTargets(TargetViewModel[] targets)
        {

            if (SelectedTargets == null)
                return;

            if (SelectedTargets == AddStart)
            {
                foreach (var t in targets)
                {
                    // Inserting each target at index 0 reverses the picked order: picks a then b
                    // end up as b, a ahead of the existing shape targets.
                    ShapeTargets.Insert(0, t);
                }
                AddStart.SelIndex = -1;
                ShapeTargets.SelIndex = 0;
            }
            else if (SelectedTargets == AddEnd)
            {
                foreach (var t in targets)
                {
                    ShapeTargets.Add(t);
                }
                AddEnd.SelIndex = -1;
                ShapeTargets.SelIndex = ShapeTargets.Count - 1;
            }
            else
            {
                var selected = SelectedTargets;
                var selIndex = selected.SelIndex;
                SelectedTargets.SetMany(targets, selIndex);
                // Moves the selection to the last slot filled, clamped to the end of the
                // collection. Example: 4 entries, selIndex 1, 5 targets gives 1 + min(5, 3) - 1 =
                // 3. With no targets the selection steps back one, and from slot 0 it becomes -1,
                // which clears it.
                selected.SelIndex = selIndex + System.Math.Min(targets.Length, selected.Count - selIndex) - 1;
            }
        }

        /// <summary>
        /// Needs an active collection, since its SelIndex is read at once. Only the four target
        /// lists are restored; AddStart and AddEnd are left alone, and the saved selection index is
        /// put back afterwards.
        /// </summary>
        internal void RestoreAllPreviousTargets()
        {

            var selTargets = SelectedTargets;
            var selIndex = selTargets.SelIndex;
            ShapeTargets.RestorePrevious();
            DistrTargets.RestorePrevious();
            LaceStartTargets.RestorePrevious();
            LaceEndTargets.RestorePrevious();
            selTargets.SelIndex = selIndex;
        }

        /// <summary>
        /// Equals compares the old and new value, so assigning an equal value raises nothing and
        /// returns false. CallerMemberName fills in the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            if (!Equals(field, newValue))
            {
                field = newValue;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return true;
            }
            return false;
        }

    }
}
