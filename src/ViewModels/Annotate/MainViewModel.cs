using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace DalriVio.ViewModels.Annotate
{
    internal partial class MainViewModel : ObservableObject
    {
        #region Properties

        /// <summary>
        /// Keys are type names and values are the Revit element objects.
        /// </summary>
        public Dictionary<string, object> MRATypes { get; set; }
        /// <summary>
        /// This is a plain property that raises no change notification, so the view only picks it
        /// up when the binding is first read.
        /// </summary>
        public string MRAType { get; set; }

        /// <summary>
        /// The toolkit generates a public BarPresMode property from this field, and that property
        /// does raise change notifications.
        /// </summary>
        [ObservableProperty]
        private BarPresMode barPresMode;

        public MainViewModel()
        {
            MRATypes = new Dictionary<string, object>();
        }

        /// <summary>
        /// Closes the window, using the passed in argument *which must be a valid window object*.
        /// </summary>
        [RelayCommand]
        private void Create(Window window)
        {
            // Setting DialogResult on a window opened with ShowDialog already closes it. The Close
            // call then ends it even if the window was opened another way.
            window.DialogResult = true;
            window.Close();
        }

        /// <summary>
        /// Closes the window, using the passed in argument *which must be a valid window object*.
        /// </summary>
        [RelayCommand]
        private void Cancel(Window window)
        {
            window.DialogResult = false;
            window.Close();
        }

        #endregion
    }
}
