/*
 * Collects sign-up details for a trial and checks them through ObservableValidator attributes.
 * Text fields validate on every set. The agreement box is validated only when Ok runs
 * ValidateAllProperties, which closes the window with Result true only if no errors remain.
 */
namespace DalriVio.ViewModels;

public partial class NewTrialViewModel : ObservableValidator
{
    private string firstName;

    /// <summary>
    /// The pattern needs at least two characters: first a word character or one of ' - , ., then
    /// one or more characters that are neither digits nor the listed symbols. So "Al" passes and
    /// "A" fails.
    /// </summary>
    [Required(ErrorMessage = "Required")]
    [RegularExpression("^[\\w'\\-,.][^0-9_!¡?÷?¿/\\\\+=@#$%ˆ&*(){}|~<>;:[\\]]{1,}$",
        ErrorMessage = "Invalid character(s)")]
    [StringLength(50)]
    public string FirstName
    {
        get => firstName;
        set => SetProperty(ref firstName, value, true);
    }

    private string lastName;

    [Required(ErrorMessage = "Required")]
    [RegularExpression("^[\\w'\\-,.][^0-9_!¡?÷?¿/\\\\+=@#$%ˆ&*(){}|~<>;:[\\]]{1,}$",
        ErrorMessage = "Invalid character(s)")]
    [StringLength(50)]
    public string LastName
    {
        get => lastName;
        set => SetProperty(ref lastName, value, true);
    }

    private string email;

    [Required(ErrorMessage = "Required")]
    [EmailAddress]
    public string Email
    {
        get => email;
        set => SetProperty(ref email, value, true);
    }

    private string company;

    [Required(ErrorMessage = "Required")]
    public string Company
    {
        get => company;
        set => SetProperty(ref company, value, true);
    }

    private string country;

    [Required(ErrorMessage = "Required")]
    public string Country
    {
        get => country;
        set => SetProperty(ref country, value, true);
    }

    private bool isAgreed;

    /// <summary>
    /// A Range running from true to true accepts only a checked box.
    /// </summary>
    [Required(ErrorMessage = "Required")]
    [Range(typeof(bool), "true", "true", ErrorMessage = "Required")]
    public bool IsAgreed
    {
        get => isAgreed;
        set => SetProperty(ref isAgreed, value);
    }

    public string[] Countries { get; set; }

    public NewTrialViewModel()
    {
        // English names of the regions of all specific cultures, de-duplicated because many
        // cultures share a region, then sorted alphabetically.
        Countries = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Select(cult => new RegionInfo(cult.Name).EnglishName)
            .Distinct()
            .OrderBy(q => q)
            .ToArray();

        Country = RegionInfo.CurrentRegion?.EnglishName;
    }


    public bool Result { get; set; }

    [RelayCommand]
    public void Ok(object window)
    {
        ValidateAllProperties();
        if (!HasErrors)
        {
            Result = true;
            (window as Window)?.Close();
        }
    }

    [RelayCommand]
    public void Close(object window)
    {
        Result = false;
        (window as Window)?.Close();
    }
}
