/*
 * Wraps a delegate as a WPF ICommand that is always executable. CanExecuteChanged ignores
 * subscribers because the answer never changes.
 */
using System.Windows.Input;

namespace NcCodeEditor.Infrastructure;

internal sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action<object?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _execute(parameter);
}
