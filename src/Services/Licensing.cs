/*
 * Manages the add-in's LicenseSpring license through a lazily created manager, a validity check, a
 * dialog for license errors, and flows to activate, deactivate or start a trial. Check throws when
 * no license is found or the offline grace period is over, and RvtCommandLicenseExceptionHandler
 * turns license exceptions into a dialog whose links run view-model actions. The activation,
 * deactivation and trial flows first ask the user through a dialog, then call the manager, and
 * then send analytics events on a background task that nobody waits for.
 */
using Autodesk.Revit.UI;
using LicenseSpring;
using DalriVio.ViewModels;
using DalriVio.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace DalriVio.Services;

// https://docs.licensespring.com/
// https://docs.licensespring.com/v10/docs/dotnet-activate-license#offline-mode
internal static class Licensing
{
    /// <summary>
    /// Cached manager, which stays null until the Manager property first runs.
    /// </summary>
    static ILicenseManager manager;
    static string ApiKey => "YOUR_LICENSESPRING_API_KEY";
    static string SharedKey => "YOUR_LICENSESPRING_SHARED_KEY";
    /// <summary>
    /// Number of days allowed since the last online check while the computer is offline; Check
    /// throws once this many days have passed.
    /// </summary>
    internal static uint OfflineDaysAllowed => 30;

    internal static ILicenseManager Manager
    {
        get
        {
            // The first access builds the configuration and file storage and initializes the
            // shared instance, and later accesses return the cached one.
            if (manager is null)
            {
                var config = new Configuration(
                    ApiKey,
                    SharedKey,
                    "rt",
                    App.AppShortName,
                    App.Version);

                // License files are kept in a folder under the user's local application data.
                var storage = new LicenseFileStorage
                {
                    LicenseFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "DormeNix Point", "Rebar Tools")
                };

                manager = LicenseManager.GetInstance();
                manager.Initialize(config, storage);
            }

            return manager;
        }
    }

    // throws license exceptions
    internal static void Check(bool forceOnlineCheck = false)
    {
        // Checks run in this order: a missing license throws; a recent online check allows a local
        // check only; otherwise an online server check runs or, when offline, the grace period
        // decides.
        var license = Manager.CurrentLicense();
        if (license is null)
            throw new LicenseNotFoundException("License not found on the computer.");

        // Check only once per day if the flag is set to false (default).
        if (!forceOnlineCheck && license.DaysPassedSinceLastCheck() < 1)
        {
            // Example: a license checked online today reports 0 days, so an unforced call stops at
            // this local check.
            license.LocalCheck();
            return;
        }

        // This line is reached only on a forced check or when a day or more has passed since the
        // last online check.
        var online = Manager.IsOnline(false);

        if (online)
        {
            license.Check(null, false);
        }
        else
        {
            // Example: offline with the last online check 12 days ago, the call passes with a
            // local check; at 30 days it throws.
            if (license.DaysPassedSinceLastCheck() >= OfflineDaysAllowed)
                throw new LicenseSpringException("Offline grace period expired");
            else
                license.LocalCheck();
        }
    }

    /// <returns>true if license message dialog is shown and needs to deny access to the command</returns>
    internal static bool RvtCommandLicenseExceptionHandler(LicenseSpringException ex)
    {
        // After Setup reads the exception, the view model's instruction, content and link texts
        // fill the dialog.
        var viewModel = new LicenseViewModel();
        viewModel.Setup(ex);

        var dialog = new TaskDialog("License Info - DormeNix Point Rebar Tools")
        {
            MainIcon = TaskDialogIcon.TaskDialogIconWarning,
            MainInstruction = viewModel.MainInstruction,
            MainContent = viewModel.MainContent,
            CommonButtons = TaskDialogCommonButtons.Cancel
        };

        // A link appears only when its text is not blank, so the dialog shows from none to four
        // links beside Cancel.
        if (!string.IsNullOrWhiteSpace(viewModel.Link1Text))
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, viewModel.Link1Text);

        if (!string.IsNullOrWhiteSpace(viewModel.Link2Text))
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, viewModel.Link2Text);

        if (!string.IsNullOrWhiteSpace(viewModel.Link3Text))
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, viewModel.Link3Text);

        if (!string.IsNullOrWhiteSpace(viewModel.Link4Text))
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, viewModel.Link4Text);

        var result = dialog.Show();
        // Returns true only when the user picked a link and its action ran; Cancel or closing the
        // dialog returns false.
        switch (result)
        {
            case TaskDialogResult.CommandLink1:
                viewModel.Link1Action();
                break;
            case TaskDialogResult.CommandLink2:
                viewModel.Link2Action();
                break;
            case TaskDialogResult.CommandLink3:
                viewModel.Link3Action();
                break;
            case TaskDialogResult.CommandLink4:
                viewModel.Link4Action();
                break;
            default:
                return false;
        }
        return true;
    }

    internal static void ActivateLicense()
    {
        // The dialog opens prefilled with the key of the license already on the computer, or with
        // no key when there is none.
        var viewModel = new LicenseKeyDialogViewModel
        {
            Key = Manager.CurrentLicense()?.Key() ?? null
        };
        LicenseKeyForm dialog = new()
        {
            DataContext = viewModel
        };
        dialog.ShowDialog();
        // A false Result ends the flow before anything is activated.
        if (!viewModel.Result) return;

        try
        {
            Manager.ActivateLicense(LicenseID.FromKey(viewModel.Key));

            // Tracing Event
            _ = Task.Run(() =>
            {
                // These events are sent only after a successful activation, on a task that is
                // never awaited, so the flow does not wait on analytics.
                var identifier = Manager.CurrentLicense().Key();
                var client = Analytics.Client;
                var event1 = client.GetTrackMessage("Activate License", new Dictionary<string, object> { { "distinct_id", identifier }, { "BELBELIX Version", App.Version } });
                var event2 = client.GetPeopleSetOnceMessage(new Dictionary<string, object> { { "distinct_id", identifier }, { "First Activation", DateTime.Now } });
                var event3 = client.GetPeopleSetMessage(new Dictionary<string, object> { { "distinct_id", identifier }, { "Last Activation", DateTime.Now } });
                client.SendAsync(new[] { event1, event2, event3 });
            });
        }
        catch (LicenseActivationException ex)
        {
            // Activation errors get a dialog with advice and the library message in the expanded
            // section; other exceptions fall through to the plain dialog below.
            TaskDialog dialog1 = new("License activation error")
            {
                MainInstruction = "Something went wrong with license activation",
                MainContent = "Possible causes: the license is not yet deactivated on a previous computer, invalid license key, etc. In case the problem persists, please contact the support with the expanded content below.",
                ExpandedContent = ex.Message,
            };
            dialog1.Show();
        }
        catch (Exception ex)
        {
            TaskDialog.Show("License activation error", ex.Message);
        }
    }

    internal static void DeactivateLicense(bool removeLocal = false)
    {
        TaskDialogResult result;
        // removeLocal picks the wording of the confirmation, and both dialogs default to No.
        if (removeLocal)
        {
            TaskDialog removeLocalDialog = new("Delete the license from this computer")
            {
                MainInstruction = "Are you sure you want to delete the license from this computer?",
                MainContent = $"The license will remain available in the cloud and can be activated again. It will be deleted from this computer.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            result = removeLocalDialog.Show();
        }
        else
        {
            TaskDialog licenseDeactivationDialog = new("Deactivation")
            {
                MainInstruction = "Are you sure you want to deactivate the license?",
                MainContent = $"Your license will remain safe and available. It will be unlinked from this computer become ready to activate on another computer. " +
                $"{Environment.NewLine}{Environment.NewLine}" +
                $"The license data remains stored on this computer for easy reactivation. ",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            result = licenseDeactivationDialog.Show();
        }

        // Any answer but Yes, including closing the dialog, cancels with no change.
        if (result != TaskDialogResult.Yes) return;

        try
        {
            Manager.CurrentLicense().Deactivate(removeLocal);
            // The field is set by now because Manager ran on the line above; local storage is
            // cleared only after Deactivate returns, since a throw skips this line.
            if (removeLocal) manager.ClearLocalStorage();

            // Tracing Event
            _ = Task.Run(() =>
            {
                var identifier = Manager.CurrentLicense().Key();
                var client = Analytics.Client;

                // The Deleted flag records whether the local copy was removed as well.
                var event1 = client.GetTrackMessage("Deactivate License",
                    new Dictionary<string, object> { { "distinct_id", identifier }, { "BELBELIX Version", App.Version }, { "Deleted", removeLocal } });
                var event3 = client.GetPeopleSetMessage(new Dictionary<string, object> { { "distinct_id", identifier }, { "Last Deactivation", DateTime.Now } });
                client.SendAsync(new[] { event1, event3 });
            });
        }
        catch (Exception ex)
        {
            TaskDialog.Show("License deactivation error", ex.Message);
        }
    }

    internal static void NewTrial()
    {
        var viewModel = new NewTrialViewModel();
        LicenseTrialForm dialog = new()
        {
            DataContext = viewModel
        };
        dialog.ShowDialog();
        if (!viewModel.Result) return;

        try
        {
            // A trial license is requested for the customer details entered in the form and is
            // then activated in the same way as a key.
            var licenseID = Manager.GetTrialLicense(new Customer { FirstName = viewModel.FirstName, LastName = viewModel.LastName, Email = viewModel.Email, Company = viewModel.Company, Country = viewModel.Country }, null);
            Manager.ActivateLicense(licenseID);

            // Tracing Event
            _ = Task.Run(() =>
            {
                var identifier = Manager.CurrentLicense().Key();
                var client = Analytics.Client;
                var event1 = client.GetTrackMessage("Activate License", new Dictionary<string, object> { { "distinct_id", identifier }, { "BELBELIX Version", App.Version } });
                var event2 = client.GetPeopleSetOnceMessage(new Dictionary<string, object> { { "distinct_id", identifier }, { "First Activation", DateTime.Now } });
                var event3 = client.GetPeopleSetMessage(new Dictionary<string, object> { { "distinct_id", identifier }, { "Last Activation", DateTime.Now } });
                // Trial activation also sends the user's name and email from the form.
                var event4 = client.GetPeopleSetMessage(new Dictionary<string, object> { { "distinct_id", identifier }, { "$name", viewModel.FirstName + " " + viewModel.LastName } });
                var event5 = client.GetPeopleSetMessage(new Dictionary<string, object> { { "distinct_id", identifier }, { "$email", viewModel.Email } });
                client.SendAsync(new[] { event1, event2, event3, event4, event5 });
            });
        }
        catch (Exception ex)
        {
            TaskDialog.Show("License activation error", ex.Message);
        }
    }

}
