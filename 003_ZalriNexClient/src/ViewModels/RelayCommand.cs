/*
 * Adapts delegates to WPF's ICommand. RelayCommand runs a synchronous action, and
 * AsyncRelayCommand awaits a task and reports itself disabled while the task runs. Apart from the
 * start and end of an async run, neither command raises CanExecuteChanged on its own; owners call
 * RaiseCanExecuteChanged when their condition changes.
 */
using System.Windows.Input;

namespace ZalriNex.Client.ViewModels;

/// <summary>An ICommand over a delegate, with an optional can-execute check.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no check the command is always enabled; the parameter is ignored here and in Execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>An ICommand over an async delegate; it cannot run again until the running call ends.</summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isRunning;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        // Setting the flag and raising the event before the await disables bound controls for the
        // whole run. The finally block clears the flag even when the delegate throws, and that
        // exception is still rethrown afterwards.
        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        finally
        {
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
