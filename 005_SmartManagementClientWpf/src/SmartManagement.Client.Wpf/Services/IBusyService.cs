using System.ComponentModel;

namespace SmartManagement.Client.Wpf.Services;

/// <summary>Travail long en cours, signalé à la fenêtre principale (curseur, bandeau d'attente).</summary>
public interface IBusyService : INotifyPropertyChanged
{
    /// <summary>Vrai tant qu'un travail commencé par <see cref="Begin"/> n'est pas terminé.</summary>
    bool IsBusy { get; }

    /// <summary>Message du dernier travail commencé, ou null au repos.</summary>
    string? Message { get; }

    /// <summary>Commence un travail ; il se termine quand le jeton rendu est libéré.</summary>
    IDisposable Begin(string message);
}
