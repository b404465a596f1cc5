/*
 * Provides the shared logic for an editable parameter list: it loads rows, tracks which rows are
 * dirty, validates and saves those rows, and deletes rows. Derived classes supply the data hooks
 * (CreateRow, LoadRowsAsync, Check, SaveRowAsync, DeleteRowAsync, Describe). The grid binds to
 * Rows. RunAsync wraps every service round-trip and raises the _isBusy flag, which every command's
 * CanExecute reads. Row PropertyChanged subscriptions feed IsDirty changes into HasChanges and
 * into command requery, so the Save button turns on and off as rows are edited and saved.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Notifications;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>
/// Bases des écrans de paramétrage : une liste éditable sur place (ligne par
/// ligne dans une grille), avec un bouton « Enregistrer » global qui ne traite
/// que les lignes modifiées. L'état de chargement et la
/// suppression sont communs à tous les types de référentiel.
/// </summary>
public abstract class EditableListViewModel<TRow> : IParameterPage where TRow : class, IEditableRow
{
    /// <summary>
    /// True only while RunAsync is running an action. Every command's CanExecute rejects it, so a
    /// load, save or delete cannot start while another is still in flight.
    /// </summary>
    private bool _isBusy;
    private readonly ClientAccess _access;

    /// <summary>Droits de l'utilisateur connecté sur le menu « Paramétrage ».</summary>
    public bool CanModify => _access.Can(SmartManagement.Application.Security.SecurityModule.Parameters, SmartManagement.Application.Security.AccessRight.Modify);
    public bool IsReadOnly => !CanModify;
    public bool CanDelete => _access.Can(SmartManagement.Application.Security.SecurityModule.Parameters, SmartManagement.Application.Security.AccessRight.Delete);

    protected EditableListViewModel(INotificationService notifications, ClientAccess access)
    {
        _access = access;
        Notifications = notifications;
        // Hooking the collection lets OnRowsChanged attach OnRowChanged to each added row. Without
        // this, editing a row would never refresh HasChanges or re-enable Save.
        Rows.CollectionChanged += OnRowsChanged;

        // Add and Save need the Modify right, are disabled while busy, and Add also needs
        // AllowsAdd. Save additionally needs at least one dirty row.
        AddCommand = new RelayCommand(_ => Rows.Add(CreateRow()),
            _ => !_isBusy && AllowsAdd && access.Can(SmartManagement.Application.Security.SecurityModule.Parameters, SmartManagement.Application.Security.AccessRight.Modify));
        SaveCommand = new RelayCommand(async _ => await SaveAsync(),
            _ => !_isBusy && HasChanges && access.Can(SmartManagement.Application.Security.SecurityModule.Parameters, SmartManagement.Application.Security.AccessRight.Modify));
        RefreshCommand = new RelayCommand(async _ => await LoadAsync(), _ => !_isBusy);
        // The row arrives as the command parameter. CanExecute refuses anything that is not a
        // TRow, which is why the cast in the execute lambda expects a row.
        DeleteCommand = new RelayCommand(async row => await DeleteAsync((TRow)row!),
            row => !_isBusy && row is TRow && access.Can(SmartManagement.Application.Security.SecurityModule.Parameters, SmartManagement.Application.Security.AccessRight.Delete));
    }

    public abstract string Title { get; }
    public abstract string Subtitle { get; }

    /// <summary>Les lignes saisissables.</summary>
    public ObservableCollection<TRow> Rows { get; } = [];

    /// <summary>Est-ce qu'il y a des lignes non enregistrées ?</summary>
    public bool HasChanges => Rows.Any(r => r.IsDirty);

    public ICommand AddCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand DeleteCommand { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected INotificationService Notifications { get; }

    /// <summary>Vrai si l'utilisateur peut ajouter une ligne (faux pour un référentiel figé).</summary>
    protected virtual bool AllowsAdd => true;

    /// <summary>Le libellé affiché pour supprimer une ligne.</summary>
    protected abstract string Describe(TRow row);

    protected abstract TRow CreateRow();
    protected abstract Task<IEnumerable<TRow>> LoadRowsAsync();
    protected abstract string? Check(TRow row);
    protected abstract Task SaveRowAsync(TRow row);
    protected abstract Task DeleteRowAsync(TRow row);

    private async Task LoadAsync()
    {
        // The notice is raised before the reload starts, so it appears even if LoadRowsAsync then
        // fails.
        if (HasChanges && Rows.Count > 0)
            Notifications.Information("Les modifications non enregistrées ont été abandonnées.", Title);

        await RunAsync(async () =>
        {
            var data = await LoadRowsAsync();
            // Clearing happens only after LoadRowsAsync succeeds, so a failed load keeps the
            // current rows on screen.
            Rows.Clear();
            foreach (var row in data)
                Rows.Add(row);
        }, "La liste n'a pas pu être chargée");
    }

    private async Task SaveAsync()
    {
        // The dirty rows are snapshotted once, so validation and saving work on the same set even
        // if IsDirty changes during the loop.
        var changed = Rows.Where(r => r.IsDirty).ToList();

        // Tout vérifier avant le premier enregistrement : pas de demi-sauvegarde.
        var error = changed.Select(Check).FirstOrDefault(e => e is not null);
        if (error is not null)
        {
            Notifications.Warning(error, Title);
            return;
        }

        // Rows are saved one by one. If row 2 of 3 throws, row 1 is already saved and clean,
        // RunAsync reports the error, and the success message still says "1 ligne enregistrée."
        var saved = 0;
        await RunAsync(async () =>
        {
            foreach (var row in changed)
            {
                await SaveRowAsync(row);
                row.IsDirty = false;
                saved++;
            }
        }, "L'enregistrement a échoué");

        if (saved > 0)
            Notifications.Success(saved == 1 ? "1 ligne enregistrée." : $"{saved} lignes enregistrées.", Title);
        // Called after the loop because clearing IsDirty on each row changes HasChanges, and Save
        // must be requeried.
        OnChangesChanged();
    }

    private async Task DeleteAsync(TRow row)
    {
        // A row that is new has no server copy, so it is removed locally with no service call and
        // no notification.
        if (row.IsNew)
        {
            Rows.Remove(row);
            return;
        }

        var deleted = false;
        await RunAsync(async () =>
        {
            await DeleteRowAsync(row);
            Rows.Remove(row);
            // The flag is set only if the service call and the removal both succeed, so a failed
            // delete keeps the row and shows no success message.
            deleted = true;
        }, $"« {Describe(row)} » n'a pas pu être supprimé");

        if (deleted)
            Notifications.Success($"« {Describe(row)} » supprimé.", Title);
    }

    private async Task RunAsync(Func<Task> action, string failure)
    {
        // Requerying right after setting the flag disables every command immediately, instead of
        // at WPF's next automatic re-evaluation.
        _isBusy = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Exceptions are reported rather than rethrown, so callers continue after a failure.
            // GetBaseException surfaces the innermost message, for example from a wrapped server
            // error.
            Notifications.Error($"{failure} : {ex.GetBaseException().Message}", Title);
        }
        finally
        {
            _isBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Detaching from removed rows and attaching to added ones keeps exactly one OnRowChanged
        // handler per row that is added and removed individually.
        if (e.OldItems is not null)
            foreach (INotifyPropertyChanged row in e.OldItems)
                row.PropertyChanged -= OnRowChanged;
        if (e.NewItems is not null)
            foreach (INotifyPropertyChanged row in e.NewItems)
                row.PropertyChanged += OnRowChanged;
        OnChangesChanged();
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsDirty matters here; edits to other fields reach HasChanges through the IsDirty
        // flag the row sets.
        if (e.PropertyName == nameof(IEditableRow.IsDirty))
            OnChangesChanged();
    }

    private void OnChangesChanged()
    {
        OnPropertyChanged(nameof(HasChanges));
        CommandManager.InvalidateRequerySuggested();
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
