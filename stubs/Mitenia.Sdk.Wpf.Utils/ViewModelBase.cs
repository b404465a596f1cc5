// Remplace Mitenia.Sdk.Wpf.Utils.ViewModelBase (paquet de l'éditeur, introuvable), écrit d'après les appels de 005.
using System.ComponentModel;
using System.Windows.Input;

namespace Mitenia.Sdk.Wpf.Utils;

/// <summary>Base des modèles de vue : notification des changements de propriété.</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Signale le changement de <paramref name="propertyName"/> ; avec <paramref name="refreshCommands"/>,
    /// l'état des commandes est aussi relu (la propriété change ce qu'elles permettent).
    /// </summary>
    protected void RaisePropertyChanged(string propertyName, bool refreshCommands)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        if (refreshCommands)
            CommandManager.InvalidateRequerySuggested();
    }
}
