/*
 * Wraps delegates as a WPF ICommand. Execute hands the parameter to the action. CanExecute calls
 * the optional predicate and is true when there is none. Every instance is rechecked when
 * CommandManager raises RequerySuggested.
 */
using System.Windows.Input;

namespace Obbeto.Civil.Infrastructure;

/// <summary>Команда из делегатов; доступность перепроверяет WPF (CommandManager).</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<bool>? _canExecute;

    /// <summary>
    /// The parameterless action is wrapped to drop the command parameter, so both constructors
    /// share one field.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute) : this(_ => execute(), canExecute) { }

    public RelayCommand(Action<object?> execute, Func<bool>? canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Subscribers go to CommandManager.RequerySuggested, so InvalidateRequerySuggested rechecks
    /// every command.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// The predicate never sees the parameter.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
