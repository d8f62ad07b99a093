/*
 * Code-behind that loads its XAML and closes the view when Escape is pressed.
 */
using System.Windows.Input;

namespace DalriVio.Views;

public partial class LicenseDetailsView
{
    public LicenseDetailsView()
    {
        InitializeComponent();
        // PreviewKeyDown runs before focused children get the key, so Escape closes the view even
        // when a child control would handle it.
        PreviewKeyDown += (s, e) =>
                          {
                              if (e.Key == Key.Escape) Close();
                          };
    }
}
