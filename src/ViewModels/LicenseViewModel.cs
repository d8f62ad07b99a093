/*
 * Fills a license status window from the outcome of a license check. Setup takes the exception
 * raised by that check, or null when the license is valid, and sets texts, link actions and
 * section visibilities to match. GetLicenseData copies dates, counters and owner details from the
 * current license for the arms that have one. The command methods close the window and store a
 * follow-up in Action rather than running it. Most properties are plain and raise no change
 * notification, so their values must be in place before the view reads them.
 */
namespace DalriVio.ViewModels;

internal partial class LicenseViewModel : ObservableObject
{
    public string Version { get; set; } = App.Version;
    public string Build { get; set; } = App.Build;
    public string LicenseServerOnlineText { get; set; } = "Offline";
    public Visibility MainContentVisibility { get; set; } = Visibility.Collapsed;
    public Visibility StatusImgOKVisibility { get; set; } = Visibility.Collapsed;
    public Visibility LicenseServerOnlineImgVisibility { get; set; } = Visibility.Collapsed;
    public Visibility TransferSectionVisibility { get; set; } = Visibility.Collapsed;
    public Visibility LicenseExpirationVisibility { get; set; } = Visibility.Collapsed;
    public Visibility OfflineSectionVisibility { get; set; } = Visibility.Collapsed;
    public Visibility UserSectionVisibility { get; set; } = Visibility.Collapsed;
    private ILicense license;
    /// <summary>
    /// Masked placeholder until ShowKey swaps in the real key; the generated notifying property
    /// lets that change reach the view.
    /// </summary>
    [ObservableProperty] public string licenseKeyStr = "XXXX-XXXX-XXXX-XXXX";
    [ObservableProperty] public Visibility keyShowVisibility;
    public Action Action { get; private set; }
    public bool IsTrial { get; set; }
    public string MainInstruction { get; set; }
    public string MainContent { get; set; }
    public string Link1Text { get; set; }
    public string Link2Text { get; set; }
    public string Link3Text { get; set; }
    public string Link4Text { get; set; }
    public string StatusMessage { get; set; }
    public string StatusImgSrc { get; set; }
    public string StatusCommandText { get; set; }
    public string LicenseDaysRemaining { get; set; }
    public string OfflineGraceDays { get; set; }
    public string OfflineGraceDaysRemaining { get; set; }
    public string CustomerFirstName { get; set; }
    public string CustomerLastName { get; set; }
    public string CustomerEmail { get; set; }
    public string CustomerCountry { get; set; }
    public string CustomerCompany { get; set; }
    public Action Link1Action { get; set; }
    public Action Link2Action { get; set; }
    public Action Link3Action { get; set; }
    public Action Link4Action { get; set; }
    public DateTime LicenseValidity { get; set; }
    public DateTime OfflineGracePeriodEnd { get; set; }
    public Visibility Link1Visibility => Link1Text is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility Link2Visibility => Link2Text is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility Link3Visibility => Link3Text is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility Link4Visibility => Link4Text is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Left at its default, which for Visibility is Visible, so the warning image shows unless the
    /// valid-license arm collapses it.
    /// </summary>
    public Visibility StatusImgWarnVisibility { get; set; }
    /// <summary>
    /// license is assigned only in GetLicenseData, so this stays Collapsed for the not-found and
    /// generic error arms.
    /// </summary>
    public Visibility LicenseVisibility => license is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Also defaults to Visible; Setup collapses it only when the server answers online, so the
    /// offline image shows otherwise.
    /// </summary>
    public Visibility LicenseServerOfflineImgVisibility { get; set; }

    internal void Setup(Exception exception)
    {
        // Indicators start in the offline state; only an online answer switches the text and
        // images.
        if (Services.Licensing.Manager.IsOnline())
        {
            LicenseServerOnlineText = "Online";
            LicenseServerOnlineImgVisibility = Visibility.Visible;
            LicenseServerOfflineImgVisibility = Visibility.Collapsed;
        }

        // The first matching case wins, so LicenseNotFoundException is handled before the broader
        // LicenseSpringException arm; the not null and null arms together cover every remaining
        // input.
        switch (exception)
        {
            case LicenseNotFoundException:
            {
                MainInstruction = "No license found. Would you like one?";
                MainContent = "To use the command, a valid license is necessary.";

                Link1Text = "Sign up for a trial";
                Link2Text = "Enter a license key";

                Link1Action = Services.Licensing.NewTrial;
                Link2Action = Services.Licensing.ActivateLicense;
                break;
            }
            case LicenseSpringException:
            {
                GetLicenseData();

                UserSectionVisibility = string.IsNullOrEmpty(CustomerEmail) ? Visibility.Collapsed : Visibility.Visible;

                // The subtype checks refine the message; a LicenseSpringException matching none of
                // them, nor the exact grace-period text, leaves MainInstruction unset and changes
                // only the data sections.
                if (exception is LicenseDisabledException)
                {
                    MainInstruction = "The license key seems to be disabled, please contact the support.";
                }
                else if (exception is LicenseInactiveException)
                {
                    MainInstruction = "The license is not active. Would you like to activate it?";

                    Link1Text = "Activate the license";
                    Link1Action = Services.Licensing.ActivateLicense;
                }
                else if (exception is LicenseExpiredException)
                {
                    MainInstruction = "The license key seems to be expired, please contact the support.";
                    LicenseExpirationVisibility = Visibility.Visible;
                }
                else if (exception.Message == "Offline grace period expired")
                {
                    // This branch is reached only on the exact message text; any other wording
                    // skips it.
                    OfflineSectionVisibility = Visibility.Visible;

                    MainInstruction =
                        $"{exception.Message}. Please connect to the internet to renew the offline grace period and try again!";
                    MainContent =
                        $"Offline use is allowed for {Services.Licensing.OfflineDaysAllowed} days from the last online license check.";
                }

                break;
            }
            case not null:
            {
                MainInstruction = "License error. Please contact Contoso Support!";
                MainContent = $"{exception.Message} ({exception.GetType()})";
                break;
            }
            // null means the check passed, so the license data is loaded and the OK status is
            // shown.
            case null:
            {
                GetLicenseData();
                MainInstruction = IsTrial ? "Trial license" : "Valid standard license";

                StatusImgWarnVisibility = Visibility.Collapsed;

                StatusImgOKVisibility = Visibility.Visible;

                // Expiration details appear only for validity dates before 1 January 3000; later
                // dates keep them hidden.
                if (LicenseValidity < new DateTime(3000, 1, 1))
                {
                    LicenseExpirationVisibility = Visibility.Visible;
                }

                TransferSectionVisibility = Visibility.Visible;
                OfflineSectionVisibility = Visibility.Visible;
                if (!string.IsNullOrEmpty(CustomerEmail))
                    UserSectionVisibility = Visibility.Visible;
                break;
            }
        }
    }

    /// <summary>
    /// Needs a current license; every value comes from it and from the offline allowance in
    /// Services.Licensing.
    /// </summary>
    private void GetLicenseData()
    {
        license = Services.Licensing.Manager.CurrentLicense();
        IsTrial = license.IsTrial();
        LicenseValidity = license.ValidityPeriod();
        LicenseDaysRemaining = $"{license.DaysRemaining()} days";
        OfflineGraceDays = Services.Licensing.OfflineDaysAllowed.ToString();
        // Allowed days minus days since the last online check, e.g. 30 - 12 gives "18 days"; the
        // result turns negative once more days have passed than are allowed.
        OfflineGraceDaysRemaining =
            $"{Services.Licensing.OfflineDaysAllowed - license.DaysPassedSinceLastCheck()} days";
        // The grace period ends at whichever comes first: last check plus allowed days, or the end
        // of license validity. E.g. a last check on day 0 with 30 days allowed gives day 30, but a
        // license valid until day 10 gives day 10.
        OfflineGracePeriodEnd = new DateTime(Math.Min(
            license.LastCheckDate().AddDays(Services.Licensing.OfflineDaysAllowed).Ticks,
            license.ValidityPeriod().Ticks));
        var owner = license.Owner();
        // Without an owner, the customer fields keep their earlier values, so CustomerEmail stays
        // null and the user section stays hidden.
        if (owner != null)
        {
            CustomerFirstName = owner.FirstName;
            CustomerLastName = owner.LastName;
            CustomerEmail = owner.Email;
            CustomerCountry = owner.Country;
            CustomerCompany = owner.Company;
        }
    }

    [RelayCommand]
    public void Action1(object window = null)
    {
        (window as Window)?.Close();
        // Stores the link action without running it; Action stays null if the link had none.
        Action = Link1Action;
    }

    [RelayCommand]
    public void Action2(object window = null)
    {
        (window as Window)?.Close();
        Action = Link2Action;
    }

    [RelayCommand]
    public void Deactivate(object window = null)
    {
        (window as Window)!.Close();
        // Deactivate and Remove differ only in the flag passed to DeactivateLicense: false here,
        // true in Remove.
        Action = () => Services.Licensing.DeactivateLicense(false);
    }

    [RelayCommand]
    public void Remove(object window = null)
    {
        (window as Window)!.Close();
        Action = () => Services.Licensing.DeactivateLicense(true);
    }

    [RelayCommand]
    public void ShowKey()
    {
        LicenseKeyStr = license.Key();
        // Hides the show control once the real key is displayed.
        KeyShowVisibility = Visibility.Collapsed;
    }
}
