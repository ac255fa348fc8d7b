using System.Windows.Input;

namespace BriteNo.App;

/// <summary>
/// Minimal <see cref="ICommand"/> implementation wrapping a synchronous action and
/// an optional can-execute predicate. Raises <see cref="CanExecuteChanged"/> only when
/// the caller explicitly requests it (see <see cref="RaiseCanExecuteChanged"/>) — no
/// <c>CommandManager.RequerySuggested</c> coupling, so each command's available
/// state is fully under view-model control.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        // A null action fails here at construction rather than later when the command runs.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Raised only through <see cref="RaiseCanExecuteChanged"/>.
    /// </summary>
    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    /// <summary>
    /// Callers must call this after any state their predicate reads changes; otherwise bound
    /// buttons keep a stale enabled state.
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
