/*
 * Shared view model for the create-by-constraints dialog. The constructor registers itself as the
 * static Instance, which OptionsViewModel.Init later uses to store the document and the length
 * converter. It also resets every target list to its defaults. InitCommands must run before the
 * commands are bound, because they are null until then. The window commands record a DialogResult
 * and close the window passed as parameter, so the caller reads Result after the dialog closes to
 * decide what to do next. The remaining commands edit targets in place without closing.
 */
using Autodesk.Revit.DB;
using DalriVio.RevitUI;
using DalriVio.ViewModels.Objects;
using System.Runtime.CompilerServices;

namespace DalriVio.ViewModels.CreateByConstraints
{
    public class MainViewModel
    {
        #region Properties
        /// <summary>
        /// Holds the most recently constructed view model, so each new instance, including a
        /// DesignViewModel, replaces the previous one.
        /// </summary>
        public static MainViewModel Instance { get; private set; }
        public ChoicesViewModel Choices { get; set; }
        public OptionsViewModel Options { get; set; }

        public MainViewModel()
        {
            // OptionsViewModel.Init writes Doc and LengthStrConverter through Instance, so that
            // Init has to run after this constructor.
            Instance = this;
            Choices = new ChoicesViewModel();
            Options = new OptionsViewModel();

            // Each target list is emptied and then refilled from its own Defaults, so no entries
            // carry over between dialog sessions.
            foreach (var targets in Choices.AllTargets)
            {
                targets.Clear();
                foreach (var t in targets.Defaults)
                    targets.Add(t);
            }
        }

        #region Commands
        /// <summary>
        /// Assigned only in InitCommands; before that call every command property is null.
        /// </summary>
        public RelayCommand OkCommand { get; private set; }
        public RelayCommand CancelCommand { get; private set; }
        public RelayCommand DeleteTargetCommand { get; private set; }
        public RelayCommand BackSpaceTargetCommand { get; private set; }
        public RelayCommand PreviousTargetsCommand { get; private set; }
        public RelayCommand ReverseTargetsCommand { get; private set; }
        public RelayCommand DistributeTargetsCommand { get; private set; }
        public RelayCommand PickFacesCommand { get; private set; }
        public RelayCommand PickFaceCommand { get; private set; }
        public RelayCommand PickRebarCommand { get; private set; }
        public RelayCommand PickHostCommand { get; private set; }
        public RelayCommand HighlightCommand { get; private set; }
        public RelayCommand ToggleToCoverCommand { get; private set; }
        public RelayCommand ToggleUseClearBarSpacingCommand { get; private set; }
        public RelayCommand UseLaceCommand { get; private set; }

        /// <summary>
        /// Tells the caller why the window closed: finished, exited, or a request to pick or
        /// highlight in the model before reopening.
        /// </summary>
        public enum DialogResult
        {
            OK,
            Exit,
            PickFaces,
            PickFace,
            PickRebar,
            PickHost,
            Highlight,
        }
        /// <summary>
        /// Starts at OK, the first enum value, because nothing assigns it before a command runs.
        /// Cancel sets Exit.
        /// </summary>
        public DialogResult Result { get; set; }
        /// <summary>
        /// Set by OptionsViewModel.Init, together with LengthStrConverter, which uses the
        /// document's units.
        /// </summary>
        public Document Doc { get; set; }
        public LengthStringConverter LengthStrConverter { get; set; }

        public void InitCommands()
        {
            // The parameter must be the dialog window; with any other value the cast gives null
            // and Close throws.
            OkCommand = new RelayCommand(param =>
            {
                Result = DialogResult.OK;
                (param as System.Windows.Window).Close();
            }, true);
            CancelCommand = new RelayCommand(param =>
            {
                Result = DialogResult.Exit;
                (param as System.Windows.Window).Close();
            }, true);
            PickHostCommand = new RelayCommand(param =>
            {
                Result = DialogResult.PickHost;
                (param as System.Windows.Window).Close();
            }, true);
            PickFaceCommand = new RelayCommand(param =>
            {
                Result = DialogResult.PickFace;
                (param as System.Windows.Window).Close();
            }, true);
            PickRebarCommand = new RelayCommand(param =>
            {
                Result = DialogResult.PickRebar;
                (param as System.Windows.Window).Close();
            }, true);
            PickFacesCommand = new RelayCommand(param =>
            {
                Result = DialogResult.PickFaces;
                (param as System.Windows.Window).Close();
            }, true);
            HighlightCommand = new RelayCommand(param =>
            {
                Result = DialogResult.Highlight;
                (param as System.Windows.Window).Close();
            }, true);
            // The null-conditional skips the toggle when no target list is selected.
            ToggleToCoverCommand = new RelayCommand(none =>
            {
                Choices.SelectedTargets?.ToggleIsToCover();
            }, true);
            ToggleUseClearBarSpacingCommand = new RelayCommand(none =>
            {
                Choices.SelectedTargets?.ToggleUseClearBarSpacing();
            }, true);
            DeleteTargetCommand = new RelayCommand(none =>
            {
                Choices.SelectedTargets?.Delete();
            }, true);
            BackSpaceTargetCommand = new RelayCommand(none =>
            {
                Choices.SelectedTargets?.BackSpace();
            }, true);
            PreviousTargetsCommand = new RelayCommand(none =>
            {
                // Restores every target list, not only the selected one.
                Choices.RestoreAllPreviousTargets();
            }, true);
            ReverseTargetsCommand = new RelayCommand(none =>
            {
                Choices.SelectedTargets?.ReverseTargets();
            }, true);
            DistributeTargetsCommand = new RelayCommand(none =>
            {
                // Works on the shape targets whatever target list is selected.
                Choices.ShapeTargets.Distribute();
            }, true);
        }
        #endregion // Commands
        #endregion // Properties
    }
}
