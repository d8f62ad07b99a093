/*
 * Backs a license-key dialog: Ok sets Result true, Close sets it false, and both close the passed
 * Window; Key holds the entry.
 */
namespace DalriVio.ViewModels;

public partial class LicenseKeyDialogViewModel : ObservableObject
{
    public bool Result { get; set; }
    public string Key { get; set; }

    [RelayCommand]
    public void Ok(object window)
    {
        Result = true;
        (window as Window)?.Close();
    }

    [RelayCommand]
    public void Close(object window)
    {
        Result = false;
        (window as Window)?.Close();
    }
}
