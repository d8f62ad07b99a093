/*
 * View models that turn rebar data records (bar type, style, layout, ends, hooks) into editable,
 * notifying objects, and rebuild data from them where needed. Each bar end watches its own
 * property changes and mirrors them onto its partner end in the Link or Lace pair held by
 * CreateByConstraints.MainViewModel.Instance.Choices, then asks the matching target collections to
 * relabel their rows. The target collections are observable lists backed by a Defaults list of
 * placeholder rows and a selection index. They keep the shared options.Hosts list in step with the
 * hosts of real targets. The link shape collection also works out a distribution along picked
 * faces or rebar. Most handlers read MainViewModel.Instance, so it and its Choices and Options
 * must exist before any of these objects change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DalriVio.Core;
using DalriVio.RevitUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using static DalriVio.RevitUI.UIUtils;

namespace DalriVio.ViewModels
{

    /// <summary>
    /// Plain wrapper pairing a bar type record with its display name.
    /// </summary>
    public class RebarBarTypeViewModel
    {
        public RebarBarTypeData                   Data { get; set; }
        public string                             Name { get; set; }
        public RebarBarTypeViewModel() { }

        /// <summary>
        /// A null record leaves both Data and Name null instead of throwing.
        /// </summary>
        public RebarBarTypeViewModel(RebarBarTypeData data)
        {
            if (data == null)
                return;

            Data = data;
            Name = data.Name;
        }
    }

    /// <summary>
    /// Holds a style enum value with its record and a display string produced by
    /// UIUtils.ConvertEnumToString.
    /// </summary>
    public class RebarStyleViewModel
    {
        public RebarStyleData                     Data { get; set; }
        public RebarViewStyle                     Type { get; set; }
        public string                             Name { get; set; }

        public RebarStyleViewModel() { }

        public RebarStyleViewModel(RebarViewStyle style)
        {
            Data = new RebarStyleData(style);
            Type = style;
            Name = UIUtils.ConvertEnumToString(Type);
        }
    }

    /// <summary>
    /// Editable form of a layout: Rule picks the layout kind, and Number and Spacing are kept side
    /// by side whichever rule is active, so switching Rule back and forth keeps both values.
    /// </summary>
    public class RebarLayoutViewModel : INotifyPropertyChanged
    {
        private RebarLayoutViewRule               rule;
        private int                               number;
        private double                            spacing;

        public event PropertyChangedEventHandler PropertyChanged;

        public RebarLayoutViewModel() { }

		/// <summary>
		/// Each known layout subtype sets Rule and only the fields it carries; the others stay 0. A
		/// null or unmatched layout matches no case, so Rule keeps the enum's default value.
		/// </summary>
		public RebarLayoutViewModel(RebarLayoutData layout)
		{
			switch (layout)
			{
                // A single bar is shown as a count of 1 even though RebarLayoutSingle carries no
                // number.
                case RebarLayoutSingle _:
                    this.Number = 1;
                    this.Rule = RebarLayoutViewRule.Single;
                    return;

				case RebarLayoutFixedNumber fixedNumber:
					this.Number = fixedNumber.Number;
                    this.Rule = RebarLayoutViewRule.FixedNumber;
					return;

                case RebarLayoutMaximumSpacing maximumSpacing:
					this.Spacing = maximumSpacing.Spacing;
                    this.Rule = RebarLayoutViewRule.MaximumSpacing;
					return;

				case RebarLayoutNumberWithSpacing numberWithSpacing:
					this.Number = numberWithSpacing.Number;
					this.Spacing = numberWithSpacing.Spacing;
					this.Rule = RebarLayoutViewRule.NumberWithSpacing;
					return;

				case RebarLayoutMinimumClearSpacing minimumClearSpacing:
					Spacing = minimumClearSpacing.Spacing;
                    Rule = RebarLayoutViewRule.MinimumClearSpacing;
					return;
			}
		}

		public RebarLayoutViewRule Rule { get => rule; set => SetProperty(ref rule, value); }
		public int                 Number { get => number; set => SetProperty(ref number, value); }
		public double              Spacing { get => spacing; set => SetProperty(ref spacing, value); }

		/// <summary>
		/// Builds a new record on every read. For example, Rule NumberWithSpacing with Number 4 and
		/// Spacing 0.5 gives a RebarLayoutNumberWithSpacing with 4 and 0.5. Single and any value
		/// not listed fall to a RebarLayoutSingle.
		/// </summary>
		public RebarLayoutData Data {
            get {
                switch (Rule) {
                case RebarLayoutViewRule.FixedNumber:
                    return
                        new RebarLayoutFixedNumber() {
                            Number = Number
                        };

                case RebarLayoutViewRule.MaximumSpacing:
                    return new RebarLayoutMaximumSpacing() { Spacing = this.Spacing };

                case RebarLayoutViewRule.NumberWithSpacing:
                    return new RebarLayoutNumberWithSpacing() { Number = Number, Spacing = this.Spacing };

                case RebarLayoutViewRule.MinimumClearSpacing:
                    return new RebarLayoutMinimumClearSpacing() { Spacing = this.Spacing };

                default:
                    return new RebarLayoutSingle();
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged only when Equals reports a change, and returns whether it did.
        /// The property name comes from CallerMemberName, so the event names the calling property.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T newValue,
            [CallerMemberName] string propertyName = null)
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

    /// <summary>
    /// The two ends of one bar; the default constructor gives two empty ends.
    /// </summary>
    public class RebarEndsViewModel
    {
        public RebarEndViewModel Start { get; set; } = new RebarEndViewModel();
        public RebarEndViewModel End { get; set; } = new RebarEndViewModel();

        public RebarEndsViewModel() { }

		/// <summary>
		/// A loop record forces both ends to Loop after their own constructors have picked Simple
		/// or ExtraSegment, so the loop setting wins.
		/// </summary>
		public RebarEndsViewModel(RebarEndsData data)
		{
            this.Start = new RebarEndViewModel(data.Start);
            this.End = new RebarEndViewModel(data.End);
            if (data is RebarEndsLoopData)
            {
                this.Start.Option = RebarEndViewOption.Loop;
                this.End.Option = RebarEndViewOption.Loop;
            }
        }
    }

    /// <summary>
    /// One bar end. Every property change runs OnPropertyChanged, which copies the change to the
    /// partner end and refreshes target handles.
    /// </summary>
    public class RebarEndViewModel : INotifyPropertyChanged
    {
        private RebarEndViewOption                option;
        public event PropertyChangedEventHandler  PropertyChanged;
        private double                            length;
        private bool                              isDifferent;
        private RebarHookViewModel standardHook = new RebarHookViewModel();
        private RebarHookViewModel                stirrupHook = new RebarHookViewModel();

        /// <summary>
        /// The parameterless constructor attaches the same handler, so the field-initialised ends
        /// of RebarEndsViewModel sync too once they are placed in Choices.
        /// </summary>
        public RebarEndViewModel()
        {
			PropertyChanged += OnPropertyChanged;
		}

        public RebarEndViewModel(RebarEndData data)
        {
            // The handler is attached before the properties are set; until this end is stored in
            // the choices it has no partner, so the assignments below sync nothing.
            // MainViewModel.Instance and its Choices must exist by then.
            PropertyChanged += OnPropertyChanged;
            // Both hook views start from the same data.Hook, so the standard and stirrup hooks
            // begin identical.
            this.StandardHook = new RebarHookViewModel(data.Hook);
            this.StirrupHook = new RebarHookViewModel(data.Hook);
            // Only the extra-segment subtype carries a length; any other end is shown as Simple
            // and Length stays 0.
            if (data is RebarEndExtraSegmentData extraSegment)
            {
                this.Option = RebarEndViewOption.ExtraSegment;
                this.Length = extraSegment.Length;
            }
            else
                this.Option = RebarEndViewOption.Simple;
        }

        /// <summary>
        /// These flags read the field and raise no event of their own; a change to Option raises
        /// only "Option".
        /// </summary>
        public bool            IsLoop => option == RebarEndViewOption.Loop;
        public bool            IsToFace => option == RebarEndViewOption.Simple;
        public bool            IsExtraSegment => option == RebarEndViewOption.ExtraSegment;
        public bool            IsToFaceOrExtraSegment => IsToFace || IsExtraSegment;
        public bool            IsDifferent { get => isDifferent; set => SetProperty(ref isDifferent, value); }
        public double          Length { get => length; set => SetProperty(ref length, value); }
        public RebarHookViewModel StandardHook { get => standardHook; set => SetProperty(ref standardHook, value); }
        public RebarHookViewModel StirrupHook { get => stirrupHook; set => SetProperty(ref stirrupHook,value); }
        public RebarEndViewOption Option { get => option; set => SetProperty(ref option, value); }
        protected bool SetProperty<T>(ref T field, T newValue,
            [CallerMemberName] string propertyName = null)
        {
            if (!Equals(field, newValue))
            {
                field = newValue;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mirrors this end onto its partner, then refreshes handle labels of the collections tied
        /// to the pair.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var choices = CreateByConstraints.
                MainViewModel.Instance.Choices;

            // The partner is found by reference among the Link and Lace end pairs. An end that is
            // in neither pair, such as one still being built from saved data, has no partner.
            var otherEnd = ReferenceEquals(this, choices.Link.Ends.Start) ?
                                choices.Link.Ends.End :
                                    ReferenceEquals(this, choices.Link.Ends.End) ?
                                        choices.Link.Ends.Start :
                                            ReferenceEquals(this, choices.Lace.Ends.Start) ?
                                                choices.Lace.Ends.End :
                                                    ReferenceEquals(this, choices.Lace.Ends.End) ?
                                                        choices.Lace.Ends.Start :
                                                        null;
            if (otherEnd == null)
                return;

            // When the ends are not different, or this end is a loop, the partner takes all
            // values. They are written to its backing fields, so only its IsDifferent setter can
            // raise an event. If that fires, the partner's handler copies the now-equal values
            // back, and because SetProperty raises only on change the exchange stops there.
            if (!IsDifferent || IsLoop)
            {
                otherEnd.standardHook = StandardHook;
                otherEnd.stirrupHook = StirrupHook;
                otherEnd.length = Length;
                otherEnd.option = Option;
                otherEnd.IsDifferent = false;
            }
            else if ((IsDifferent && !otherEnd.IsDifferent) || (!IsLoop && otherEnd.IsLoop))
            {
                otherEnd.IsDifferent = true;
                otherEnd.Option = Option;
            }
            
            // Link ends relabel the shape targets and return, so the Lace checks below are
            // skipped.
            if (ReferenceEquals(this, choices.Link.Ends.End) ||
                    ReferenceEquals(this, choices.Link.Ends.Start))
            {
                choices.ShapeTargets.UpdateHandles();
                return;
            }
            
            if (ReferenceEquals(this, choices.Lace.Ends.End) ||
                    ReferenceEquals(this, choices.Lace.Ends.Start))
            {
                choices.LaceStartTargets.UpdateHandles();
                choices.LaceEndTargets.UpdateHandles();
                // An extra segment at the Lace start pushes the standard segment to second place:
                // Start extra gives "Segment 2", otherwise "Segment 1".
                long segmentNumber = choices.Lace.Ends.Start.IsExtraSegment ? 2 : 1;
                choices.LaceStandardSegmentName = "Segment " + segmentNumber.ToString();
            }
        }
    }

    /// <summary>
    /// Hook record with name and angle. A null record leaves Angle 0, which GetHookAngleName maps
    /// to "None".
    /// </summary>
    public class RebarHookViewModel
    {
        public  RebarHookTypeData                Data { get; set; }
        public  string                              Name { get; set; }
        public double                               Angle { get; set; }

        public RebarHookViewModel() { }
        public RebarHookViewModel(RebarHookTypeData data)
        {
            if (data == null)
                return;

            Data = data;
            Name = data.Name;
            Angle = data.Angle;
        }
    }


    /// <summary>
    /// Observable list of targets with a selection index, where -1 means no selection. Subclasses
    /// fill Defaults with placeholder rows. Delete and BackSpace fall back to those rows rather
    /// than shrinking below Defaults.Count.
    /// </summary>
    public class TargetObserveableCollection : System.Collections.ObjectModel.ObservableCollection<TargetViewModel>, INotifyPropertyChanged
    {

        private int                      selIndex;

        /// <summary>
        /// The collection handles its own change events, so every add, replace, move or remove also
        /// updates hosts and handles.
        /// </summary>
        public TargetObserveableCollection()
        {
            CollectionChanged += TargetCollectionChanged;
        }

        /// <summary>
        /// Relabels handles, registers the host of each new real target once by Id, and drops hosts
        /// no longer used by any real target still in the list. It then repairs Choices.Host. A
        /// Replace event carries both new and old items, so both passes run.
        /// </summary>
        public void TargetCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            var options = CreateByConstraints.
                MainViewModel.Instance.Options;

            var choices = CreateByConstraints.
                MainViewModel.Instance.Choices;

            // The base UpdateHandles reads Defaults[i] for every row, so a derived class with more
            // rows than defaults must override it.
            this.UpdateHandles();
            if (e.NewItems != null)
            {
                foreach (TargetViewModel target in e.NewItems)
                {
                    if (target.IsReal)
                    {
                        if (!options.Hosts.Select(x => x.Id).
                                Contains(target.Data.Host.Id))
                        {
                            var hostViewModel = new HostViewModel(target.Data.Host);
                            options.Hosts.Add(hostViewModel);
                        }
                    }
                }
            }
            if (e.OldItems != null) 
            { 
                foreach (TargetViewModel target in e.OldItems)
                {
                    if (target.IsReal)
                    {
                        // Removed items are already gone from the list, so a host is dropped only
                        // if no remaining real target points to the same host Id.
                        if (!(sender as TargetObserveableCollection).Where(x => x.IsReal).
                                Any(x => x.Data.Host.Id == target.Data.Host.Id))
                            options.Hosts.RemoveAll(x => x.Id == target.Data.Host.Id);
                    }
                }
                    
                if (!options.Hosts.Contains(choices.Host))
                    choices.Host = null;
            }
            // A missing host, or one without data, falls back to the first host; with no hosts
            // this leaves Choices.Host null.
            if (choices.Host?.Data == null)
                choices.Host = options.Hosts.FirstOrDefault();
        }
        public          int           SelIndex { get => selIndex;
                                            set => SetProperty(ref selIndex, value); }

        public List<TargetViewModel>  Defaults { get; set; }    // Set in derived

		public List<TargetViewModel> Previous { get; set; }

		/// <summary>
		/// Overwrites rows in place through Items, which raises no Replace event, then raises an
		/// Add event for each new item. The handler therefore registers new hosts, but sees no old
		/// items. Only rows that exist are written: with Count 3, startIndex 1 and five targets, n
		/// is 2 and rows 1 and 2 change.
		/// </summary>
		public virtual void           SetMany(TargetViewModel[] targets, int startIndex)
        {
            var n = Math.Min(targets.Length, Count - startIndex);

            for (int i = 0; i < n; i++)
            {
                Items[startIndex + i] = targets[i];
                OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                    System.Collections.Specialized.NotifyCollectionChangedAction.Add, Items[startIndex + i]));
            }
        }

        /// <summary>
        /// Past the default count the selected row is removed. Otherwise the row is reset to its
        /// Defaults instance, not a copy, and the selection moves forward. With Count 3, Defaults 3
        /// and selection 1, row 1 resets and selection becomes 2. At selection 2, index 3 is out of
        /// range, so it stays 2.
        /// </summary>
        public void                   Delete()
        {
            if (selIndex == -1)
                return;

            var index = selIndex;

            if (Count > Defaults.Count)
                RemoveAt(selIndex);
            else
            { 
                this[selIndex] = Defaults[selIndex];
                index++;
            }

            SelIndex = (index < Count) ? index : (index - 1);
        }
        /// <summary>
        /// Same removal or reset as Delete, but the selection steps back, stopping at 0.
        /// </summary>
        public void                   BackSpace()
        {
            if (selIndex == -1)
                return;

            var index = selIndex;

            if (Count > Defaults.Count)
                RemoveAt(selIndex);
            else
                this[selIndex] = Defaults[selIndex];

            SelIndex = (index > 0) ? (index - 1) : 0;
        }
        /// <summary>
        /// Moving the last item to each position in turn reverses the list: [a,b,c] becomes [c,a,b]
        /// and then [c,b,a]. The selection is restored through the field, so no SelIndex change is
        /// raised.
        /// </summary>
        public void                   ReverseTargets()
        {
            var index_remember = selIndex;
            for (int i = 0; i < this.Count; ++i)
                this.Move(this.Count - 1, i);
            selIndex = index_remember;
        }

        /// <summary>
        /// Copies labels and images from the placeholder at the same position.
        /// </summary>
        public virtual void           UpdateHandles()
        {
            for (int i = 0; i < Count; ++i)
            {
                this[i].HandleName     = Defaults[i].HandleName;
                this[i].HandleImgName  = Defaults[i].HandleImgName;
            }
        }

        /// <summary>
        /// Rebuilds targets from the stable references saved in Previous, against the current
        /// document. Rebuilt targets fill from row 0, any remaining default slots get their
        /// placeholders, and rows past the larger of Defaults.Count and the rebuilt count are
        /// removed. With Defaults 3, Count 5 and two rebuilt targets: rows 0 and 1 take them, row 2
        /// resets, and rows 4 and 3 are removed.
        /// </summary>
        public void                   RestorePrevious()
        {
			if (this.Previous == null)
				return;

			var rvtDoc = CreateByConstraints.MainViewModel.Instance.Doc;
			var list = new List<TargetViewModel>();
            foreach (var itemPrevious in Previous)
            {
                try
                {
				    // An entry whose reference cannot be parsed or turned into a target throws,
				    // and the empty catch drops just that entry.
				    var rvtRef = Autodesk.Revit.DB.Reference.ParseFromStableRepresentation(rvtDoc, itemPrevious.Data.StableRep);
				    if (rvtRef != null)
				    {
					    var target = ConstraintTarget.Create(rvtDoc, rvtRef);
					    target.UserOffset = itemPrevious.Data.UserOffset;
					    target.IsClearSpacing = itemPrevious.Data.IsClearSpacing;
					    list.Add(new TargetViewModel(target));
				    }
                }
                catch (Exception)
                {
				}
			}

			SetMany(list.ToArray(), 0);
			// Indexer assignment raises a Replace event, so hosts of overwritten real targets are
			// rechecked.
			for (int i = list.Count; i < Defaults.Count; ++i)
				this[i] = Defaults[i];

			for (int i = Count - 1; i >= Math.Max(Defaults.Count, list.Count); --i)
				RemoveAt(i);
		}

		/// <summary>
		/// Only face targets carry a cover setting. The item is changed in place, so a Replace
		/// event with the same item as old and new is raised by hand. SelIndex is then set back,
		/// which raises a change only if the selection moved during that event.
		/// </summary>
		public void                   ToggleIsToCover()
        {
            if ((selIndex == -1))
                return;

            if (this[selIndex].IsFace)
            {
                var remember = selIndex;
                this[selIndex].IsToCover = !this[selIndex].IsToCover;
                OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                    System.Collections.Specialized.NotifyCollectionChangedAction.Replace, this[selIndex], this[selIndex]));
                SelIndex = remember;
            }   
        }

        /// <summary>
        /// Same pattern as ToggleIsToCover, limited to rebar targets.
        /// </summary>
        public void                   ToggleUseClearBarSpacing()
        {
            if ((selIndex == -1))
                return;

            if (this[selIndex].IsRebar)
            {
                var remember = selIndex;
                this[selIndex].UseClearBarSpacing = !this[selIndex].UseClearBarSpacing;
                OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                    System.Collections.Specialized.NotifyCollectionChangedAction.Replace, this[selIndex], this[selIndex]));
                SelIndex = remember;
            }
        }

        /// <summary>
        /// Uses the inherited ObservableCollection OnPropertyChanged, so SelIndex changes go out on
        /// the collection's own PropertyChanged event.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T newValue,
            [CallerMemberName] string propertyName = null)
        {
            if (!Equals(field, newValue))
            {
                field = newValue;
                OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rounds an angle up to the next named bucket, used in image file names. For example, 30
        /// gives "45", 90 gives "135" and 180 gives "180". Zero, negative values and values above
        /// 180 give "None".
        /// </summary>
        protected string              GetHookAngleName(RebarHookViewModel hook)
        {
            if (0.0 < hook.Angle && hook.Angle < 45.0)
                return "45";
            else if (45.0 <= hook.Angle && hook.Angle < 90.0)
                return "90";
            else if (90.0 <= hook.Angle && hook.Angle < 135.0)
                return "135";
            else if (135.0 <= hook.Angle && hook.Angle <= 180)
                return "180";
            else
                return "None";
        }
    }

	/// <summary>
	/// One placeholder row that prompts for a shape target.
	/// </summary>
	public class AddShapeTargetObserveableCollection : TargetObserveableCollection
	{

		public AddShapeTargetObserveableCollection()
		{
            Defaults = new List<TargetViewModel>
            {
                new TargetViewModel() { TargetName = "Add Shape Target..." }
            };
        }

	}

	/// <summary>
	/// Shape targets of a link bar, with placeholders for start, middle segment and end. Its handle
	/// labels depend on the Link end options.
	/// </summary>
	public class LinkShapeTargetObserveableCollection : TargetObserveableCollection
    {

        public LinkShapeTargetObserveableCollection()
        {
            Defaults = new List<TargetViewModel>
            {
                new TargetViewModel() { HandleName = "Start of Bar",       TargetName = "Pick target...", IsToCover = true },
                new TargetViewModel() { HandleName = "Segment 1",          TargetName = "Pick target...", IsToCover = true },
                new TargetViewModel() { HandleName = "End of Bar",         TargetName = "Pick target...", IsToCover = true }
            };
        }

        /// <summary>
        /// After the base fills existing rows, the remaining targets are appended. With Count 3,
        /// startIndex 0 and five targets, rows 0 to 2 are overwritten and targets 3 and 4 are
        /// added.
        /// </summary>
        public override void        SetMany(TargetViewModel[] targets, int startIndex)
        {
            base.SetMany(targets, startIndex);

            for (int i = Count-startIndex; i < targets.Length; ++i)
                Add(targets[i]);
        }

        /// <summary>
        /// Finds the two distribution targets, plane and length for the link bar and stores them in
        /// Choices. With a valid selection it works from that target alone. Otherwise it tries the
        /// common edges of all face targets and each rebar target separately, then keeps the
        /// longest or shortest result according to UseLongest.
        /// </summary>
        public void                 Distribute()
        {
            var choices = CreateByConstraints.MainViewModel.Instance.Choices;
            var bar = new RebarData() { Bar = choices.Link.BarType.Data };
            bar.Ends = new RebarEndsData() { Start = new RebarEndData(), End = new RebarEndData() };
            ConstrainedRebarFactory best = null;
            if (SelIndex >= 0 && SelIndex < Count)
            {
                var selectedTarget = Items[SelIndex].Data;
                if (selectedTarget is ConstraintTargetToFace selectedFace)
                {
                    var targets = new List<ConstraintTargetToFace> { selectedFace };
                    // Pass 0 looks at the previous row and pass 1 at the next. An end row has no
                    // neighbour on its outer side unless the Start end is a loop, in which case it
                    // wraps. With four rows, a loop and selection 0, the targets become face 3,
                    // face 0, face 1.
                    for (int i = 0; i < 2; ++i)
                    {
                        if (choices.Link.Ends.Start.Option != RebarEndViewOption.Loop &&
                                 ((SelIndex == 0 && i == 0) ||
                                    (SelIndex == (Count - 1) && i == 1)))
                            continue;

                        var neighbourIndex = (choices.Link.Ends.Start.Option == RebarEndViewOption.Loop &&
                                        ((SelIndex == 0 && i == 0) ||
                                            (SelIndex == (Count - 1) && i == 1))) ?
                                                (i == 0 ? Count - 1 : 0) :
                                                SelIndex + (i == 0 ? -1 : 1);

                        // Neighbours that are not faces are skipped, and face neighbours go before
                        // or after the selected face so row order is kept.
                        if (Items[neighbourIndex].Data is ConstraintTargetToFace targetToFace)
                            targets.Insert(i == 0 ? 0 : targets.Count, targetToFace);
                    }

                    best = new ConstrainedRebarFactory(choices.Link.Data, null, null, 0.0, targets.ToList<ConstraintTarget>(), null);
                        best.SetDistributionTargetsUsingCommonFaceEdges(targets, choices.UseLongest);
                        best.CalculateBendVertices();
                        best.SetDistributionLengthUsingVertexProjections();
                }
                else if (selectedTarget is ConstraintTargetToRebar targetToRebar)
                {
                    best = new ConstrainedRebarFactory(choices.Link.Data, null, null, 0.0, null, null);
                        best.DistributeAlongRebarEdgeTarget(targetToRebar, choices.UseLongest);
                } 
            } 
            else
            {
                var targets = Items.Select(x => x.Data).ToArray();
                
                // edges
                var targetFaces = targets.OfType<ConstraintTargetToFace>().ToList();
                var factoryEdges = new ConstrainedRebarFactory(choices.Link.Data, null, null, 0.0, targetFaces.ToList<ConstraintTarget>(), null);
                // Common edges need at least two faces, and the vertex and length steps run only
                // when every distribution target was found.
                if (targetFaces.Count >= 2)
                {
                    factoryEdges.SetDistributionTargetsUsingCommonFaceEdges(targetFaces, choices.UseLongest);
                    if (factoryEdges.DistrTargets.All(x => (x != null)))
                    {
                        factoryEdges.CalculateBendVertices();
						factoryEdges.SetDistributionLengthUsingVertexProjections();
                    }
				}

                // tips
                var factoriesTips = new List<ConstrainedRebarFactory>();
                foreach (var targetToRebar in targets.OfType<ConstraintTargetToRebar>())
                {
                    var factoryTip = new ConstrainedRebarFactory(choices.Link.Data, null, null, 0.0, null, null);
                    factoryTip.DistributeAlongRebarEdgeTarget(targetToRebar, choices.UseLongest);
                    factoriesTips.Add(factoryTip);
                }

                // combine best option, edges or tips
                var all =  !(factoryEdges.DistrLength > 0.0)                ?
                                (IEnumerable<ConstrainedRebarFactory>) factoriesTips :
                                factoriesTips.Append(factoryEdges);

                // With no face edge and no rebar target there is nothing to distribute along.
                if (!all.Any())
                    return;

                // Aggregate keeps one factory by DistrLength; on a tie the later one wins. The
                // edge factory takes part only when its length is above zero.
                best =  choices.UseLongest ? all.Aggregate((i1, i2) => ( i1.DistrLength > i2.DistrLength ? i1 : i2)) :
                                            all.Aggregate((i1, i2) => (i1.DistrLength < i2.DistrLength ? i1 : i2));
            }
            // If either distribution target is missing, Choices is left unchanged.
            if (best != null &&
                    best.DistrTargets[0] != null &&
                    best.DistrTargets[1] != null)
            {
                choices.DistrTargets[0] = new TargetViewModel(best.DistrTargets[0]);
                choices.DistrTargets[1]      = new TargetViewModel(best.DistrTargets[1]);
                choices.LinkShapePlane       = new RebarPlaneData() { Plane = best.RebarPlane };
                choices.LinkDistrLength      = best.DistrLength;
            }
        }

        /// <summary>
        /// Labels rows from the Link end options, using hook angle names from the standard or
        /// stirrup hooks depending on style. For example, four rows with an extra start segment and
        /// a simple end read Segment 1, Segment 2, Segment 3, End of Bar. In the loop branch with
        /// two rows, the last-row step relabels row 1 as a turn.
        /// </summary>
        public override void UpdateHandles()
        {
            if (this.Count == 0)
                return;

            int i = 0;
            int numExtraSegments = 0;

            RebarViewStyle style = CreateByConstraints.MainViewModel.Instance.Choices.Link.Style.Type;
            RebarEndsViewModel ends = CreateByConstraints.MainViewModel.Instance.Choices.Link.Ends;
            var angleString0 = (style == RebarViewStyle.Standard) ? GetHookAngleName(ends.Start.StandardHook) :
                                                                        GetHookAngleName(ends.Start.StirrupHook);
			var angleString1 = (style == RebarViewStyle.Standard) ? GetHookAngleName(ends.End.StandardHook) :
																		GetHookAngleName(ends.End.StirrupHook);

            if (ends.Start.IsLoop || ends.End.IsLoop)
            {
                this[0].HandleName       = "Segment 1";
                this[0].HandleImgName    = GetImageName("LoopStart", angleString0);
                this[1].HandleName       = "Segment 2";
                this[1].HandleImgName    = GetImageName("LoopEnd", angleString0);

                i = 2;
                while (i < (this.Count - 1))
                {
                    this[i].HandleName = "Segment " + (i + 1).ToString();
                    this[i].HandleImgName = "LinkLoopSegmentStraight.png";
                    ++i;
                }
                this[this.Count - 1].HandleName     = "Segment " + this.Count.ToString();
                this[this.Count - 1].HandleImgName  = "LinkLoopSegmentTurn.png";
            }
            else 
            { 
                if (ends.Start.IsExtraSegment)
                {
                    this[i].HandleName    = "Segment 1";
                    this[i].HandleImgName = GetImageName( "StartExtraHook", angleString0);
                    ++numExtraSegments;
                }
                else 
                {
                    this[i].HandleName    = "Start of Bar";
                    this[i].HandleImgName = GetImageName("StartSimpleHook", angleString0);
                }

                for (++i; i < this.Count - 1; ++i)
                {
                    this[i].HandleName    = "Segment " + (i + numExtraSegments).ToString();
                    this[i].HandleImgName = "LinkSegment.png";
                }

                // With a single row, i is already past the end here, so no end label is set.
                if (i >= this.Count)
                    return;

                if (ends.End.IsExtraSegment)
                {
					this[i].HandleName    = "Segment " + (i + numExtraSegments).ToString();
					this[i].HandleImgName = GetImageName("EndExtraHook", angleString1);
				}
                else 
                {
					this[i].HandleName    = "End of Bar";
					this[i].HandleImgName = GetImageName("EndSimpleHook", angleString1);
				}
            }
        }

        /// <summary>
        /// Reacts only to Option changes. With extra segments at both ends, the third placeholder
        /// is dropped, and placeholder rows are removed one at a time until two rows remain or all
        /// rows are real. Otherwise the third placeholder is restored.
        /// </summary>
        public void UpdateDefaults(object sender, PropertyChangedEventArgs e)
        {
            var startEndOption = CreateByConstraints
                .MainViewModel.Instance.Choices.Link.Ends.Start.Option;
            var endEndOption = CreateByConstraints
                .MainViewModel.Instance.Choices.Link.Ends.End.Option;

			if ((e.PropertyName == nameof(RebarEndViewModel.Option)) ||
					(e.PropertyName == nameof(RebarEndViewModel.Option)))

			{
				if (startEndOption == RebarEndViewOption.ExtraSegment &&
						endEndOption == RebarEndViewOption.ExtraSegment)
                {
                    if (Defaults.Count == 3) 
                        Defaults.RemoveAt(2);

                    for (int i = 0; i <= this.Where(x => !x.IsReal).Count(); ++i)
                    {
                        if (this.Count <= 2 || this.All(x => x.IsReal))
                            return;

                        this.Remove(this.First(x => !x.IsReal));
                    }
                }
                else 
                {
                    if (Defaults.Count == 2)
                        Defaults.Add(new TargetViewModel() { TargetName = "Pick target..." });

                    // With two rows the base writes nothing (n is 0), and the override appends
                    // Defaults[2] itself as the third row.
                    if (this.Count == 2)
                        this.SetMany(new TargetViewModel[] { Defaults[2] }, 2);
                }
            }   
        }

        /// <summary>
        /// For example, "StartSimpleHook" with "90" gives "LinkStartSimpleHook90.png".
        /// </summary>
        private string GetImageName(string name, string hookAngle)
        {
            return "Link" + name + hookAngle + ".png";
        }
    }

	/// <summary>
	/// Two placeholder rows for the bar plane and the out-of-plane extent, both shown as automatic
	/// until targets are set.
	/// </summary>
	public class LinkDistrTargetObserveableCollection : TargetObserveableCollection
	{
		public LinkDistrTargetObserveableCollection()
		{
            Defaults = new List<TargetViewModel>
            {
                new TargetViewModel() { HandleName = "Bar Plane", TargetName = "<Automatic Distribution>", IsToCover = true, HandleImgName = "DistrStart.png" },
                new TargetViewModel() { HandleName = "Out of Plane Extent", TargetName = "<Automatic Distribution>", IsToCover = true, HandleImgName = "DistrEnd.png" }
            };
        }

	}
}
