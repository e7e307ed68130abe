/*
 * Adapts async delegates to ICommand for binding, in a parameterless form and a form whose
 * parameter must be a reference type T. Neither form runs again while its delegate is still
 * awaited: CanExecute returns false and Execute returns at once. CanExecuteChanged fires when a
 * run starts and again after it ends, so bound controls disable and re-enable.
 * NotifyCanExecuteChanged lets owners trigger a re-query when an outside condition changes.
 */
namespace EmailJanitor.Desktop.ViewModels;

using System.Windows.Input;

public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> execute;
    private readonly Func<bool>? canExecute;
    private bool _isExecuting;

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isExecuting && (canExecute?.Invoke() ?? true);

    /// <summary>
    /// async void: an exception from execute is not caught here, but the finally resets the busy
    /// flag before it propagates.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _isExecuting = true;
        NotifyCanExecuteChanged();

        try
        {
            await execute().ConfigureAwait(true);
        }
        finally
        {
            _isExecuting = false;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class AsyncCommand<T> : ICommand
    where T : class
{
    private readonly Func<T, Task> execute;
    private readonly Predicate<T>? canExecute;
    private bool _isExecuting;

    public AsyncCommand(Func<T, Task> execute, Predicate<T>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isExecuting && parameter is T typed && (canExecute?.Invoke(typed) ?? true);

    public async void Execute(object? parameter)
    {
        // A null or non-T parameter is ignored, and CanExecute returns false for it as well.
        if (parameter is not T typed || !CanExecute(typed))
        {
            return;
        }

        _isExecuting = true;
        NotifyCanExecuteChanged();

        try
        {
            await execute(typed).ConfigureAwait(true);
        }
        finally
        {
            _isExecuting = false;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
