/*
 * An ICommand that wraps a delegate and an optional predicate. With no predicate the command can
 * always run, and Execute checks the predicate again before running.
 */
using System;
using System.Windows.Input;

namespace App.Core;

internal sealed class RelayCommand : ICommand
{
    private readonly Action run;
    private readonly Func<bool>? canExecute;

    public RelayCommand(Action run, Func<bool>? canExecute = null)
    {
        this.run = run ?? throw new ArgumentNullException(nameof(run));
        this.canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        return canExecute == null || canExecute();
    }

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
            run();
    }

    public event EventHandler? CanExecuteChanged
    {
        // Handlers are dropped, so this event never fires; bound controls learn the state only
        // when they call CanExecute.
        add { }
        remove { }
    }
}
