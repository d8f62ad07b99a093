/*
 * Code-behind for a XAML view whose constructor only loads its markup.
 */
using System.Windows;

namespace DalriVio.Views;

public partial class Annotate
{
    public Annotate() => this.InitializeComponent();
}
