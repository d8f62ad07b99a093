/*
 * Holds the option lists the dialog offers. The constructor builds view styles, seeds both hook
 * lists with "No hook", and builds name dictionaries for the layout-rule and end-view enums. Init
 * then stores the document and its units on MainViewModel.Instance, replaces the bar types and
 * appends the hook types, each sorted by name with AlphaNumericComparer. SetProperty raises
 * PropertyChanged only when a value actually changes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DalriVio.Core;
using DalriVio.RevitUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DalriVio.ViewModels.CreateByConstraints
{
    public class OptionsViewModel : INotifyPropertyChanged
    {
        #region Properties
        public RebarBarTypeViewModel[] RebarBarTypes { get; set; }
        public List<RebarHookViewModel> RebarStandardHookTypes { get; set; } = new List<RebarHookViewModel>();
        public List<RebarHookViewModel> RebarStirrupHookTypes { get; set; } = new List<RebarHookViewModel>();
        public List<HostViewModel> Hosts { get; set; } = new List<HostViewModel>();
        public RebarStyleViewModel[] RebarStyles { get; set; }
        public Dictionary<RebarLayoutViewRule, string> LayoutRules { get; set; }
        public Dictionary<RebarEndViewOption, string> LinkEndOptions { get; set; }
        public Dictionary<RebarEndViewOption, string> LaceEndOptions { get; set; }

        public OptionsViewModel()
        {
            RebarStyles = Enum.GetValues(typeof(RebarViewStyle)).Cast<RebarViewStyle>().Select(x => new RebarStyleViewModel(x)).ToArray();

            var layoutRules = Enum.GetValues(typeof(RebarLayoutViewRule)).Cast<RebarLayoutViewRule>();
            // Zip pairs each enum value with its display string in the same order, so each key
            // maps to its own text.
            LayoutRules = layoutRules.Zip(layoutRules.Select(x => UIUtils.ConvertEnumToString(x)), (k, v) => new { k, v })
                .ToDictionary(x => x.k, x => x.v);

            // Added here so that "No hook" stays first after Init appends the document's hook
            // types behind it.
            RebarStandardHookTypes.Add(new RebarHookViewModel { Name = "No hook" });
            RebarStirrupHookTypes.Add(new RebarHookViewModel { Name = "No hook" });

            var endOpts = Enum.GetValues(typeof(RebarEndViewOption)).Cast<RebarEndViewOption>();
            LinkEndOptions = endOpts.Zip(endOpts.Select(x => UIUtils.ConvertEnumToString(x)), (k, v) => new { k, v })
                .ToDictionary(x => x.k, x => x.v);
            // Copies the link options so that removing Loop affects only the lace options.
            LaceEndOptions = new Dictionary<RebarEndViewOption, string>(LinkEndOptions);
            LaceEndOptions.Remove(RebarEndViewOption.Loop);
        }

        /// <summary>
        /// Calling Init twice replaces RebarBarTypes but appends the hook types a second time,
        /// because the hook lists use AddRange.
        /// </summary>
        public void Init(Document doc)
        {
            MainViewModel.Instance.Doc = doc;
            MainViewModel.Instance.LengthStrConverter = new LengthStringConverter { Units = doc.GetUnits() };
            RebarBarTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>()
                .OrderBy(x => x.Name, new AlphaNumericComparer())
                .Select(x => new RebarBarTypeViewModel(new RebarBarTypeData(x)))
                .ToArray();

            // Hook types with the Standard style go to this list, and StirrupTie ones go to the
            // stirrup list below.
            RebarStandardHookTypes.AddRange(
                new FilteredElementCollector(doc)
                .OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>()
                .Where(x => x.Style == RebarStyle.Standard)
                .OrderBy(x => x.Name, new AlphaNumericComparer())
                .Select(x => new RebarHookViewModel(new RebarHookTypeData(x))));

            RebarStirrupHookTypes.AddRange(
                new FilteredElementCollector(doc)
                .OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>()
                .Where(x => x.Style == RebarStyle.StirrupTie)
                .OrderBy(x => x.Name, new AlphaNumericComparer())
                .Select(x => new RebarHookViewModel(new RebarHookTypeData(x))));
        }
        #endregion // Properties

        #region Data Binding
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Compares with object.Equals; setting 5 over 5 returns false and raises nothing, while 6
        /// stores it, raises PropertyChanged with the caller's property name and returns true.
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
        #endregion
    }
}
