using DalriVio.Services;
using DalriVio.ViewModels;
using DalriVio.Views;
using Nice3point.Revit.Toolkit.External;

namespace DalriVio.Commands;

/// <summary>
/// Opens the licence details; not an RvtCommandBase, so that it opens when the licence fails.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class LicenseDetailsCommand : ExternalCommand
{
    public override void Execute()
    {
        Exception error = null;
        try
        {
            Licensing.Check(true);
        }
        catch (Exception e)
        {
            error = e;
        }

        var viewModel = new LicenseViewModel();
        viewModel.Setup(error);
        new LicenseDetailsView { DataContext = viewModel }.ShowDialog();
        // The chosen action runs after the window has closed.
        viewModel.Action?.Invoke();
    }
}
