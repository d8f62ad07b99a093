/*
 * Code-behind for a XAML form whose constructor only loads its markup.
 */
namespace DalriVio.Views;

public partial class LicenseKeyForm
{
    public LicenseKeyForm() => InitializeComponent();
}
