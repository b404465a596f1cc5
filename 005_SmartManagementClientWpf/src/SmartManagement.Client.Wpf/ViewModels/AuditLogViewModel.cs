using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Journal d'audit de la société courante : toutes les pièces, encaissements, mouvements de
/// stock et paramétrages écrits, du plus récent au plus ancien.
///
/// <para><b>En lecture seule.</b></para>
/// <para>L'écran n'offre ni ajout, ni modification, ni suppression : il recharge seulement
/// les opérations de la période choisie.</para>
/// <para><b>Une limite.</b></para>
/// <para>Le nombre de lignes renvoyées est borné (deux mille) : au-delà, l'intitulé du
/// compte invite à réduire la période.</para>
/// </summary>
public sealed class AuditLogViewModel : INotifyPropertyChanged
{
    private readonly IAuditService _audit;
    private readonly INotificationService _notifications;
    /// <summary>
    /// The default window covers the last thirty days through today. Both ends are inclusive, so it
    /// spans 31 calendar days.
    /// </summary>
    private DateTime? _from = DateTime.Today.AddDays(-30);
    private DateTime? _to = DateTime.Today;
    private string _text = string.Empty;
    private bool _isLoading;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Les opérations du plus récent au plus ancien.</summary>
    public ObservableCollection<AuditRow> Entries { get; } = new();

    public AuditLogViewModel(
        IAuditService audit, INotificationService notifications
    )
    {
        _audit = audit;
        _notifications = notifications;

        // The command is disabled while a load runs, so a second refresh cannot overlap the first.
        RefreshCommand = new RelayCommand(async _ => await LoadAsync(), _ => !IsLoading);

        // The first load starts here with the default window and is not awaited. LoadAsync reports
        // its own failures through notifications.
        _ = LoadAsync();
    }

    /// <summary>Le début de la période (inclus).</summary>
    public DateTime? From
    {
        get => _from;
        set => Set(ref _from, value);
    }

    /// <summary>La fin de la période (incluse).</summary>
    public DateTime? To
    {
        get => _to;
        set => Set(ref _to, value);
    }

    /// <summary>Le texte cherché dans l'action et la pièce.</summary>
    public string Text
    {
        get => _text;
        // A null is stored as an empty string, so the service always receives a string filter.
        set => Set(ref _text, value ?? string.Empty);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            Set(ref _isLoading, value);
            // WPF re-evaluates CanExecute only on input events. Forcing it here re-enables the
            // refresh command as soon as loading ends.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Le nombre d'opérations trouvées, avec la borne du serveur pour l'annoncer.</summary>
    public string CountLabel =>
        Entries.Count switch
        {
            0 => "Aucune opération",
            1 => "1 opération",
            // Deux mille lignes : le tableau ne peut plus monter, et le dire évite de croire
            // que tout le journal de la période a été chargé.
            >= 2000 => "2 000 opérations (les plus récentes) : réduisez la période",
            var count => $"{count} opérations"
        };

    public ICommand RefreshCommand { get; }

    // -------------------------------------------------------------------------

    private async Task LoadAsync()
    {
        // Either bound date can be cleared to null. Nothing is loaded then, and the rows already
        // shown stay.
        if (From is null || To is null)
        {
            _notifications.Warning("Saisissez le début et la fin de la période.", "Journal d'audit");
            return;
        }

        IsLoading = true;
        try
        {
            var entries = await _audit.GetAsync(
                DateOnly.FromDateTime(From.Value),
                DateOnly.FromDateTime(To.Value),
                Text);

            // Rows are replaced only after the service call succeeds, so a failed load leaves the
            // previous rows on screen.
            Entries.Clear();
            foreach (var entry in entries)
                Entries.Add(new AuditRow(entry));

            // CountLabel is derived from Entries and has no setter, so its change must be raised
            // after the rows are rebuilt.
            OnPropertyChanged(nameof(CountLabel));
        }
        catch (Exception exception)
        {
            _notifications.Error(
                $"Le journal n'a pas pu être chargé : {exception.GetBaseException().Message}",
                "Journal d'audit");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // -------------------------------------------------------------------------

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Assigning an equal value raises no change notification.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
