/*
 * Adapts delegates to WPF commands. Both classes hand CanExecuteChanged subscriptions to
 * CommandManager.RequerySuggested, so WPF decides when bound controls ask CanExecute again.
 * RelayCommand is always enabled. AsyncCommand turns itself off while its task runs and forces a
 * requery when the task starts and when it ends.
 */
using System.Windows.Input;

namespace Calmebex.Desktop.Infrastructure;

/// <summary>Tom de um estado na tela.</summary>
public enum Tone { Good, Attention, Neutral }

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    /// <summary>
    /// The parameterless overload wraps the action in one that ignores the command parameter.
    /// </summary>
    public RelayCommand(Action execute) : this(_ => execute())
    {
    }

    public RelayCommand(Action<object?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Always true, so a control bound to this command is never disabled by it.
    /// </summary>
    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>A command that runs a task and does not start again while it runs.</summary>
public sealed class AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_running && (canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        // Execute can be reached without a CanExecute check, so a second call while the task runs
        // returns at once instead of starting it again.
        if (_running)
        {
            return;
        }

        _running = true;
        // Asks WPF to query CanExecute now, so bound controls turn off for the whole run.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await execute();
        }
        finally
        {
            // Reset in finally so a task that throws still leaves the command usable again.
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
