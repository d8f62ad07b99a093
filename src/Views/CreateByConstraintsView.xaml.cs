/*
 * Code-behind for a XAML view whose constructor only loads its markup.
 */
namespace DalriVio.Views;

public partial class CreateByConstraintsView
{
    public CreateByConstraintsView() => this.InitializeComponent();
}
