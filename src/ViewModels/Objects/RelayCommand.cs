/*
 * Minimal ICommand that wraps a delegate: the can-execute answer is fixed at construction, and
 * CanExecuteChanged is forwarded to CommandManager.RequerySuggested.
 */
namespace DalriVio.ViewModels.Objects;

public class RelayCommand : ICommand
{
    private readonly bool _canExecute;
    private readonly Action<object> _execute;

    public RelayCommand(Action<object> execute, bool canExecute = true)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object parameter)
    {
        // Ignores the parameter; the value set in the constructor never changes.
        return _canExecute;
    }

    public void Execute(object parameter)
    {
        _execute(parameter);
    }
}
