// Remplace Mitenia.Sdk.Wpf.Utils.RelayCommand (paquet de l'éditeur, introuvable), écrit d'après les appels de 005.
using System.Windows.Input;

namespace Mitenia.Sdk.Wpf.Utils;

/// <summary>
/// Commande liée à deux délégués. Son état suit <see cref="CommandManager.RequerySuggested"/>
/// et peut être relu à la demande par <see cref="RaiseCanExecuteChanged"/>.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private EventHandler? _canExecuteChanged;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add
        {
            CommandManager.RequerySuggested += value;
            _canExecuteChanged += value;
        }
        remove
        {
            CommandManager.RequerySuggested -= value;
            _canExecuteChanged -= value;
        }
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    /// <summary>Fait relire <see cref="CanExecute"/> par les contrôles liés.</summary>
    public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
}
