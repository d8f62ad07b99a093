/*
 * Wraps one ConstraintTarget for display and editing. The data constructor copies the offset and
 * flags and builds a readable name for rebar and face targets; any other kind of target keeps
 * IsReal false. Reading Data on a real target writes the edited Offset and clear-spacing choice
 * back into the wrapped target, so the getter changes that object.
 */
using DalriVio.Core;
using Autodesk.Revit.DB;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;

namespace DalriVio.ViewModels
{
    public class TargetViewModel : INotifyPropertyChanged
    {
        private ConstraintTarget data;

        /// <summary>
        /// Set only for rebar targets; SegmentNumber -1 means the target has no edge number.
        /// </summary>
        public int TypeId;
        public int SegmentNumber = -1;

        /// <summary>
        /// Starts with an empty handler, so the event is never null unless a handler is removed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, e) => { };

        private string handleImgName;
        private string handleName;
        private string targetName;
        private double offset;
        private bool isToCover;
        private bool useClearBarSpacing;

        public TargetViewModel() { }
        public TargetViewModel(ConstraintTarget data)
        {
            this.data = data;
            // Assigned through the field, so no PropertyChanged is raised for the offset during
            // construction.
            offset = data.UserOffset;

            if (data is ConstraintTargetToRebar dataTargetRebar)
            {
                IsReal = true;
                IsRebar = true;
                UseClearBarSpacing = dataTargetRebar.UseClearBarSpacing;
                SegmentNumber = dataTargetRebar.EdgeNumber;
                TypeId = (int)dataTargetRebar.Type;

                // OfType<string> drops the null entry, so when SegmentNumber is -1 the name has no
                // number and reads as the type text, "of Rebar.Id", then the id.
                TargetName = string.Join(" ", new List<string>
                {
                    RevitUI.UIUtils.ConvertEnumToString(dataTargetRebar.Type),
                    SegmentNumber == -1 ? null : SegmentNumber.ToString(),
                    "of Rebar.Id",
                    dataTargetRebar.RebarId.ToString()
                }.OfType<string>());
            }

            if (data is ConstraintTargetToFace dataTargetFace)
            {
                IsReal = true;
                IsFace = true;
                IsToCover = dataTargetFace.IsToCover;

                TargetName = string.Join(" ", new List<string>
                {
                    "Face", dataTargetFace.Face.Id.ToString(),
                    "of Host.Id",
                    data.Host.Id.ToString()
                });
            }
        }

        public bool IsFace { get; private set; }
        public bool IsRebar { get; private set; }
        public bool IsReal { get; private set; }

        public string HandleImgName { get => handleImgName; set => SetProperty(ref handleImgName, value); }
        public string HandleName { get => handleName; set => SetProperty(ref handleName, value); }
        public string TargetName { get => targetName; set => SetProperty(ref targetName, value); }
        public double Offset { get => offset; set => SetProperty(ref offset, value); }
        public bool IsToCover { get => isToCover; set => SetProperty(ref isToCover, value); }
        public bool UseClearBarSpacing { get => useClearBarSpacing; set => SetProperty(ref useClearBarSpacing, value); }

        public ConstraintTarget Data
        {
            get
            {
                if (IsReal)
                {
                    data.UserOffset = Offset;
                    // Face targets take IsToCover as the clear-spacing flag, and rebar targets
                    // take UseClearBarSpacing.
                    data.IsClearSpacing = IsFace ? IsToCover : UseClearBarSpacing;
                }
                return data;
            }
            // The setter does not change IsReal, IsFace or IsRebar, so a wrapper built without
            // data returns the assigned target unchanged.
            set => data = value;
        }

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
