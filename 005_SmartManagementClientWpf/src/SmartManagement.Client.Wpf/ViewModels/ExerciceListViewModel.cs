/*
 * Loads every exercice with its count of pending documents into an observable list, newest start
 * date first, and runs the create, close and carry-over actions on it. Each action first asks the
 * host through the ShowDialog or Confirm delegate. It then calls the service inside RunAsync,
 * which sets a busy flag that disables every command, reports success or failure as a
 * notification, reloads the list and calls the change callback. If a delegate is not set, the
 * action stops without calling the service. A reload keeps the selection by id, or falls back to
 * the open exercice.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// La liste des exercices avec, pour chacun, ses pièces encore en cours — c'est elle qui
/// permet d'ouvrir un exercice, de le clôturer et d'y reporter le travail restant.
/// </summary>
public sealed class ExerciceListViewModel : INotifyPropertyChanged
{
    private const string ListTitle = "Exercices";

    private readonly IExerciceService _service;
    private readonly INotificationService _notifications;
    /// <summary>
    /// Called after every action that reached the service, whether it succeeded or failed, once the
    /// list has been reloaded.
    /// </summary>
    private readonly Action _onChanged;

    private ExerciceListItem? _selectedItem;
    private bool _isLoading;
    /// <summary>
    /// Set only by SetBusy while a service action runs. Every command's can-execute checks it, so
    /// no second action or refresh can start meanwhile.
    /// </summary>
    private bool _isBusy;

    public ExerciceListViewModel(
        IExerciceService service, INotificationService notifications, Action onChanged, ClientAccess access)
    {
        _service = service;
        _notifications = notifications;
        _onChanged = onChanged;

        RefreshCommand = new Mitenia.Sdk.Wpf.Utils.RelayCommand(_ => LoadAsync(), _ => !_isBusy);
        // The access rights are read only when WPF requeries can-execute. This is why SetBusy,
        // LoadAsync and the SelectedItem setter call InvalidateRequerySuggested.
        NewCommand = new Mitenia.Sdk.Wpf.Utils.RelayCommand(
            _ => NewAsync(), _ => !_isBusy && access.Can(Application.Security.SecurityModule.Parameters, Application.Security.AccessRight.Modify));
        CloseCommand = new Mitenia.Sdk.Wpf.Utils.RelayCommand(
            _ => CloseAsync(), _ => !_isBusy && SelectedItem is { IsOpen: true } && access.Can(Application.Security.SecurityModule.Parameters, Application.Security.AccessRight.Modify));
        CarryOverCommand = new Mitenia.Sdk.Wpf.Utils.RelayCommand(
            _ => CarryOverAsync(), _ => !_isBusy && CarryOverTarget is not null && access.Can(Application.Security.SecurityModule.Parameters, Application.Security.AccessRight.Modify));

        // Started without being awaited. LoadAsync catches and reports its own errors, so the
        // discarded task does not fault.
        _ = LoadAsync();
    }

    /// <summary>Affiche le dialogue de création / clôture ; renvoie true s'il est confirmé.</summary>
    public Func<ExerciceDialogViewModel, bool>? ShowDialog { get; set; }

    /// <summary>Demande de confirmation (true = Oui).</summary>
    public Func<string, string, bool>? Confirm { get; set; }

    public string Caption => "Dossier";

    public string Title => ListTitle;

    public ObservableCollection<ExerciceListItem> Items { get; } = new();

    public ExerciceListItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (!Set(ref _selectedItem, value))
            {
                return;
            }
            // Close and carry-over availability depend on the selection, so can-execute must be
            // evaluated again.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (Set(ref _isLoading, value))
            {
                // LoadAsync fills Items before clearing IsLoading, so this notification also
                // covers the new item count.
                OnPropertyChanged(nameof(EmptyMessage));
            }
        }
    }

    public string? EmptyMessage => IsLoading || Items.Count > 0
        ? null
        : "Aucun exercice pour le moment. Cliquez sur « Nouvel exercice » pour ouvrir le premier.";

    public ICommand RefreshCommand { get; }

    public ICommand NewCommand { get; }

    public ICommand CloseCommand { get; }

    public ICommand CarryOverCommand { get; }

    /// <summary>
    /// Takes the first item flagged open.
    /// </summary>
    private ExerciceListItem? OpenItem => Items.FirstOrDefault(i => i.IsOpen);

    /// <summary>
    /// L'exercice qui recevra le report de la ligne sélectionnée : l'exercice ouvert,
    /// s'il commence après la fin de celui-ci.
    /// </summary>
    private ExerciceListItem? CarryOverTarget
    {
        get
        {
            // Only a closed exercice that still has pending documents can be a source. Example:
            // selected closed exercice ending 31/12/2023 with 3 pending, open one starting
            // 01/01/2024, so the target is the open one. If the open one started 01/06/2023
            // instead, there is no target.
            if (SelectedItem is not { IsOpen: false, PendingCount: > 0 } selected)
            {
                return null;
            }
            var open = OpenItem;
            return open is not null && open.StartDate > selected.EndDate ? open : null;
        }
    }

    private async Task NewAsync()
    {
        var open = OpenItem;
        // With no open exercice, the dialog's source is the one with the latest end date. Its
        // pending count goes to the dialog, or 0 if the list is empty. Suggested start: latest end
        // 31/12/2024 gives 01/01/2025, and an empty list gives January 1 of the current year.
        var source = open ?? Items.OrderByDescending(i => i.EndDate).FirstOrDefault();

        // Le nouvel exercice démarre le lendemain de la fin du précédent — l'utilisateur reste libre.
        var suggested = Items.Count == 0
            ? new DateTime(DateTime.Today.Year, 1, 1)
            : Items.Max(i => i.EndDate).AddDays(1);

        var dialog = ExerciceDialogViewModel.ForCreate(open?.Exercice, source?.Exercice, source?.PendingCount ?? 0, suggested);
        // A missing ShowDialog yields null, not true, so creation is skipped just as for a
        // cancelled dialog.
        if (ShowDialog?.Invoke(dialog) != true)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var outcome = await _service.CreateAsync(dialog.ToCreateCommand());
            _notifications.Success(Describe(outcome), ListTitle);
        }, "L'exercice n'a pas pu être ouvert");
    }

    private async Task CloseAsync()
    {
        // Only an open exercice can be closed; otherwise nothing happens.
        if (SelectedItem is not { IsOpen: true } item)
        {
            return;
        }

        var dialog = ExerciceDialogViewModel.ForClose(item.Exercice, item.PendingCount);
        if (ShowDialog?.Invoke(dialog) != true)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var outcome = await _service.CloseAsync(dialog.ToCloseCommand());
            _notifications.Success(Describe(outcome), ListTitle);
        }, "L'exercice n'a pas pu être clôturé");
    }

    private async Task CarryOverAsync()
    {
        // Reads CarryOverTarget again, so its date and pending-count rules also gate execution.
        if (SelectedItem is not { IsOpen: false } source || CarryOverTarget is not { } target)
        {
            return;
        }

        // 1 gives "la pièce en cours" and 4 gives "les 4 pièces en cours".
        var pending = source.PendingCount == 1 ? "la pièce en cours" : $"les {source.PendingCount} pièces en cours";
        if (Confirm?.Invoke($"Reporter {pending} de « {source.Label} » vers « {target.Label} » ?", ListTitle) != true)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The service returns the number actually carried over, which may differ from the
            // pending count that was shown. Zero gets its own message.
            var count = await _service.CarryOverAsync(source.Id, target.Id);
            _notifications.Success(
                count == 0 ? "Aucune pièce à reporter." : $"{Plural(count)} reportée{(count == 1 ? "" : "s")} vers « {target.Label} ».",
                ListTitle);
        }, "Le report des pièces a échoué");
    }

    /// <returns>Le compte-rendu de ce qui vient de changer.</returns>
    private static string Describe(ExerciceChangeDto result)
    {
        // When both are present, the closed one is named first. Closing "2023" while opening
        // "2024" gives "« 2023 » clôturé, « 2024 » ouvert."
        var line = (result.Opened, result.Closed) switch
        {
            ({ } opened, { } closed) => $"« {closed.Label} » clôturé, « {opened.Label} » ouvert.",
            ({ } opened, _) => $"« {opened.Label} » ouvert.",
            (_, { } closed) => $"« {closed.Label} » clôturé.",
            _ => "Exercice mis à jour.",
        };

        // Zero or a negative count adds nothing. A count of 2 appends "2 pièces reportées."
        return result.CarriedOverCount <= 0
            ? line
            : $"{line} {Plural(result.CarriedOverCount)} reportée{(result.CarriedOverCount == 1 ? "" : "s")}.";
    }

    private static string Plural(int count) => count == 1 ? "1 pièce" : $"{count} pièces";

    private async Task RunAsync(Func<Task> action, string failure)
    {
        // Busy is cleared in finally before reloading, so commands re-enable even when the action
        // throws.
        SetBusy(true);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // GetBaseException takes the innermost exception, whose message is usually the most
            // specific.
            _notifications.Error(failure + " : " + ex.GetBaseException().Message, ListTitle);
        }
        finally
        {
            SetBusy(false);
        }

        // The catch swallows the error, so the reload and the callback run after both success and
        // failure.
        await LoadAsync();
        _onChanged();
    }

    private async Task LoadAsync()
    {
        // A call made while a load is running returns at once, so that refresh is dropped, not
        // queued.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        try
        {
            var exercices = await _service.GetExercicesAsync();

            var items = new List<ExerciceListItem>();
            foreach (var exercice in exercices.OrderByDescending(e => e.StartDate))
            {
                // Pending counts are fetched one exercice after another, one service call each.
                items.Add(new ExerciceListItem(exercice, await _service.GetPendingCountAsync(exercice.Id)));
            }

            // The new items are built before Items is touched, so a failed fetch leaves the
            // previous list in place. The id is kept so the same exercice can be selected again
            // among the new instances.
            var selectedId = SelectedItem?.Id;
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }

            SelectedItem = Items.FirstOrDefault(i => i.Id == selectedId) ?? Items.FirstOrDefault(i => i.IsOpen);
        }
        catch (Exception ex)
        {
            _notifications.Error("La liste n'a pas pu être chargée : " + ex.GetBaseException().Message, ListTitle);
        }
        finally
        {
            IsLoading = false;
            // Commands that depend on the selection or on items must be evaluated again once
            // loading ends.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        CommandManager.InvalidateRequerySuggested();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false without raising PropertyChanged when the value is unchanged. Callers use this
    /// to skip their extra work.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
