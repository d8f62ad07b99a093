/*
 * Holds the choices of an annotation dialog for a Revit document. The constructor collects the
 * multi-reference annotation types by name and defaults to the first one and to BarPresMode.All.
 * UseSelection or UsePrevious can then overwrite those choices from a picked annotation or from an
 * earlier instance. Create and Cancel record their command in Result and close the window passed
 * as the command parameter.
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

namespace DalriVio.ViewModels
{
    internal partial class AnnotateViewModel : ObservableObject
    {
        [ObservableProperty] private BarPresMode barPresMode;

        public string MRAType { get; set; }
        public string DocPath { get; private set; }
        public IRelayCommand Result { get; private set; }

        public Dictionary<string, object> MRATypes { get; set; } = new Dictionary<string, object>();

        public AnnotateViewModel() { }

        public AnnotateViewModel(Document doc)
        {
            var collector = new FilteredElementCollector(doc).OfClass(typeof(MultiReferenceAnnotationType));
            // Keys are type names, and ToDictionary throws if two types share a name. With no
            // types, MRAType stays null.
            MRATypes = collector.ToDictionary(x => x.Name, x => (object)x);
            MRAType = MRATypes.Keys.FirstOrDefault();

            BarPresMode = BarPresMode.All;
            DocPath = doc.PathName;
        }

        internal void UseSelection(MultiReferenceAnnotation mra)
        {
            MRAType = mra.Document.GetElement(mra.GetTypeId()).Name;

            var presentationModeGroups = new FilteredElementCollector(mra.Document, RebarUtils.GetElementIdsRefdByMRA(mra))
                .OfCategory(BuiltInCategory.OST_Rebar)
                .Select(x => RebarUtils.ExtractRebarInterface(x))
                .GroupBy(x => x.GetPresentationMode(mra.Document.ActiveView));

            // The mode is adopted only when all referenced bars share one presentation mode.
            // Middle maps to Middle and any other mode to All.
            if (presentationModeGroups.Count() == 1)
            {
                BarPresMode = presentationModeGroups.First().Key == RebarPresentationMode.Middle ? BarPresMode.Middle : BarPresMode.All;
            }
        }

        internal void UsePrevious(AnnotateViewModel prev)
        {
            // A previous type name is kept only if this document has a type of that name, while
            // the bar mode is always taken over.
            if (MRATypes.ContainsKey(prev.MRAType))
            {
                MRAType = prev.MRAType;
            }

            BarPresMode = prev.BarPresMode;
        }

        [RelayCommand]
        private void Create(Window window)
        {
            // Result holds the generated command that ran, so it can be compared with
            // CreateCommand or CancelCommand after the window closes. It stays null if the window
            // is closed another way.
            Result = CreateCommand;
            window.Close();
        }

        [RelayCommand]
        private void Cancel(Window window)
        {
            Result = CancelCommand;
            window.Close();
        }
    }
}
