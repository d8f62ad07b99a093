/*
 * Gathers rebar settings from four child view models (bar type, style, layout, ends) and assembles
 * them into one RebarData when Data is read. Only Style raises PropertyChanged when it is
 * replaced; the other three are plain auto-properties. The Data getter builds a fresh object on
 * every read, picks hook data by style, and chooses the shape of the ends from each end's option.
 */
using Autodesk.Revit.DB.Structure;
using DalriVio.Core;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalriVio.ViewModels
{
    public class RebarViewModel : INotifyPropertyChanged
    {
        public RebarBarTypeViewModel BarType { get; set; } = new RebarBarTypeViewModel();
        public RebarLayoutViewModel Layout { get; set; } = new RebarLayoutViewModel();
        public RebarEndsViewModel Ends { get; set; } = new RebarEndsViewModel();
        #region RebarStyle Property
        private RebarStyleViewModel style = new RebarStyleViewModel();
        public RebarStyleViewModel Style
        {
            get { return style; }
            set { SetProperty(ref style, value); }
        }
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and notifies only when the value differs by object.Equals, and returns whether
        /// it changed; the property name defaults to the calling member.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            if (!object.Equals(field, newValue))
            {
                field = newValue;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                return true;
            }
            return false;
        }

        public RebarData Data
        {
            get
            {
                var data = new RebarData()
                {
                    Bar = BarType.Data,
                    Style = Style.Data,
                    Layout = Layout.Data,
                };

                // Standard style takes each end's standard hook and any other style takes its
                // stirrup hook, so a stirrup style with a Hook option still uses
                // Ends.Start.StirrupHook.
                var startHook = Style.Type == RebarViewStyle.Standard ? Ends.Start.StandardHook.Data : Ends.Start.StirrupHook.Data;
                var endHook = Style.Type == RebarViewStyle.Standard ? Ends.End.StandardHook.Data : Ends.End.StirrupHook.Data;

                // A loop at either end makes both ends a loop pair carrying both hooks, ignoring
                // the other end's option and any extra segment length.
                if (Ends.Start.Option == RebarEndViewOption.Loop || Ends.End.Option == RebarEndViewOption.Loop)
                {
                    data.Ends = new RebarEndsLoopData
                    {
                        Start = new RebarEndData { Hook = startHook },
                        End = new RebarEndData { Hook = endHook },
                    };
                }
                else
                {
                    // An end whose option is neither Hook nor ExtraSegment gets no end data
                    // assigned here.
                    data.Ends = new RebarEndsData();
                    if (Ends.Start.Option == RebarEndViewOption.Hook)
                    {
                        data.Ends.Start = new RebarEndData { Hook = startHook };
                    }
                    if (Ends.Start.Option == RebarEndViewOption.ExtraSegment)
                    {
                        data.Ends.Start = new RebarEndExtraSegmentData
                        {
                            Hook = startHook,
                            Length = Ends.Start.Length,
                        };
                    }

                    if (Ends.End.Option == RebarEndViewOption.Hook)
                    {
                        data.Ends.End = new RebarEndData { Hook = endHook };
                    }
                    if (Ends.End.Option == RebarEndViewOption.ExtraSegment)
                    {
                        data.Ends.End = new RebarEndExtraSegmentData
                        {
                            Hook = endHook,
                            Length = Ends.End.Length,
                        };
                    }
                }
                
                return data;
            }
        }
    }
}
