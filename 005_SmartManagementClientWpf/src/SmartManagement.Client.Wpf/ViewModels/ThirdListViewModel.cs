/*
 * Drives the customer or supplier list screen; the kind is fixed by the constructor's type
 * argument. A PaginationViewModel fetches pages from the browse service and hands each to
 * ApplyPage, which rebuilds the bound collection and keeps the selected row by id, and searches go
 * through the same pager. Commands open cards with OnCardSaved as the reload callback, delete the
 * multi-selection pushed by the view through SetSelection, and preview a report. Other commands
 * raise events so the view picks files and then calls SaveTemplateAsync or ReadImportFileAsync.
 * Printing and Excel export both build their rows through ReportDataAsync.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;
using Mitenia.Sdk.Wpf.Utils;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Import;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Services.Spreadsheets;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Liste des clients ou des fournisseurs : pagination serveur, ouverture des fiches, suppression, impression,
/// export Excel et import depuis le gabarit.
/// </summary>
public sealed class ThirdListViewModel : INotifyPropertyChanged
{
    private readonly IBrowseService _browseService;
    private readonly IThirdService _thirdService;
    private readonly INotificationService _notifications;
    private readonly IPrintCoordinator _print;
    private readonly ClientAccess _access;
    /// <summary>
    /// Receives the third to edit, or null for a new card, and the callback to run once the card is
    /// saved.
    /// </summary>
    private readonly Action<ThirdDto?, Action> _openCard;
    /// <summary>
    /// Backing store for Items; only ApplyPage fills it.
    /// </summary>
    private readonly ObservableCollection<ThirdListItem> _items = new();
    private string _searchText = string.Empty;
    private ThirdListItem? _selectedItem;
    private bool _isLoading;
    /// <summary>
    /// Multi-selection set by the view, separate from SelectedItem; it starts empty so
    /// DeleteCommand starts disabled.
    /// </summary>
    private IReadOnlyList<ThirdListItem> _selectedItems = Array.Empty<ThirdListItem>();

    public ThirdListViewModel(IBrowseService browseService, IThirdService thirdService, INotificationService notifications,
        IPrintCoordinator print, ThirdType type, Action<ThirdDto?, Action> openCard, ClientAccess access)
    {
        _browseService = browseService;
        _thirdService = thirdService;
        _notifications = notifications;
        _print = print;
        _access = access;
        _openCard = openCard;
        Type = type;

        // The default view wraps _items; EmptyMessage checks the view's IsEmpty as well as the raw
        // count.
        Items = CollectionViewSource.GetDefaultView(_items);
        // Arguments: how to fetch one page of this type, where to put it, and how to report a
        // failure (base exception message under the list title).
        Pager = new(
            (page, token) => _browseService.GetThirdsAsync(new BrowseThirdsQuery(page, Type), token),
            ApplyPage,
            exception => _notifications.Error(exception.GetBaseException().Message, title: Title));
        // Any pager property change mirrors its loading state and refreshes the count and empty
        // message.
        Pager.PropertyChanged += (_, _) =>
        {
            IsLoading = Pager.IsLoading;
            OnListChanged();
        };
        // Access rights are evaluated on each CanExecute query, so the button follows the current
        // rights.
        NewCommand = new RelayCommand(_ => _openCard(null, OnCardSaved), _ => access.Can(SecurityModule.Thirds, AccessRight.Modify));
        // The row passed as parameter wins, such as a double-clicked row; without one, the current
        // SelectedItem is opened.
        OpenCommand = new RelayCommand(
            item => Open(item as ThirdListItem ?? SelectedItem),
            item => item is ThirdListItem || SelectedItem is not null);
        // Delete needs an idle list, a non-empty selection and the delete right.
        DeleteCommand = new RelayCommand(async _ => await DeleteSelectionAsync(), _ => !IsLoading && _selectedItems.Count > 0 && access.Can(SecurityModule.Thirds, AccessRight.Delete));
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);
        PrintCommand = new RelayCommand(async _ => await PreviewAsync(), _ => !IsLoading);
        // The view answers this event with a save dialog and then calls SaveTemplateAsync.
        DownloadTemplateCommand = new RelayCommand(_ => TemplateDownloadRequested?.Invoke(this, EventArgs.Empty));
        ImportCommand = new RelayCommand(_ => ImportRequested?.Invoke(this, EventArgs.Empty), _ => access.Can(SecurityModule.Thirds, AccessRight.Modify));
        // Not awaited, since a constructor cannot wait; the list fills when the pager calls
        // ApplyPage.
        _ = LoadAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? TemplateDownloadRequested;

    public event EventHandler? ImportRequested;

    public ThirdType Type { get; }

    public string Caption => IsCustomer ? "Ventes" : "Achats";

    public string Title => IsCustomer ? "Clients" : "Fournisseurs";

    private bool IsCustomer => Type == ThirdType.Customer;

    /// <summary>
    /// Example: TotalCount 1 gives "1 client"; 0 or 5 fall to the plural arms, "0 clients" or "5
    /// clients".
    /// </summary>
    public string CountLabel => (Pager.TotalCount, IsCustomer) switch
    {
        (1, true) => "1 client",
        (1, false) => "1 fournisseur",
        (var count, true) => $"{count} clients",
        (var count, false) => $"{count} fournisseurs",
    };

    /// <summary>
    /// Null while loading or when rows are shown. With no rows and no search text, the screen is
    /// treated as first use and points to New and Import; otherwise the search matched nothing.
    /// </summary>
    public string? EmptyMessage => IsLoading || !Items.IsEmpty
        ? null
        : _items.Count == 0 && string.IsNullOrWhiteSpace(SearchText)
            ? $"Aucun {(IsCustomer ? "client" : "fournisseur")} pour le moment. Cliquez sur « Nouveau » pour créer la première fiche, ou importez-les depuis Excel (« Importer »)."
            : "Aucune fiche ne correspond à la recherche.";

    public ICollectionView Items { get; }

    public PaginationViewModel<ThirdDto> Pager { get; }

    public ThirdListItem? SelectedItem
    {
        get => _selectedItem;
        set => Set(ref _selectedItem, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // The pager searches only on a real change, so setting the same text again sends no
            // request.
            if (!Set(ref _searchText, value)) return;
            Pager.Search(value);
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // EmptyMessage depends on IsLoading, so it is re-announced here.
            if (!Set(ref _isLoading, value)) return;
            OnPropertyChanged(nameof(EmptyMessage));
        }
    }

    public ICommand NewCommand { get; }

    public ICommand OpenCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand ClearSearchCommand { get; }

    public ICommand PrintCommand { get; }

    public ICommand DownloadTemplateCommand { get; }

    public ICommand ImportCommand { get; }

    /// <summary>
    /// Nothing else notifies about this selection, so the requery forces DeleteCommand to
    /// re-evaluate its CanExecute.
    /// </summary>
    public void SetSelection(IReadOnlyList<ThirdListItem> items)
    {
        _selectedItems = items;
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task DeleteSelectionAsync()
    {
        var nouns = IsCustomer ? ("client", "clients") : ("fournisseur", "fournisseurs");
        // Each row is labelled "code – name" and deleted by id; the list reloads only when
        // RunAsync returns true.
        if (await BulkDelete.RunAsync(_selectedItems.ToArray(), item => item.Code + " – " + item.Name, item => _thirdService.DeleteAsync(item.Id), _notifications, Title, nouns))
        {
            await LoadAsync();
        }
    }

    private string ImportTitle => IsCustomer ? "Import des clients" : "Import des fournisseurs";

    public async Task SaveTemplateAsync(string path)
    {
        try
        {
            // Writes the template bytes, overwriting any existing file, then tries to open it.
            await File.WriteAllBytesAsync(path, ThirdImportWorkbook.Template());
            _notifications.Success("Gabarit enregistré : une ligne par fiche, puis « Importer un fichier ».", ImportTitle);
            try
            {
                // Success is already reported, so a failure to open the file does not undo the
                // save.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Win32Exception)
            {
                // Aucune application pour les .xlsx : le fichier reste utilisable d'un autre poste.
            }
        }
        catch (IOException exception)
        {
            // An IOException here usually means the target file is locked, hence the hint about
            // Excel.
            _notifications.Error("Impossible d'enregistrer le fichier (est-il ouvert dans Excel ?) : " + exception.Message, ImportTitle);
        }
        catch (Exception exception)
        {
            _notifications.Error(exception.GetBaseException().Message, ImportTitle);
        }
    }

    public async Task<ThirdImportViewModel?> ReadImportFileAsync(string path)
    {
        try
        {
            // Read on the thread pool. The share flags allow opening a workbook another program
            // still holds open.
            ThirdImportFile file = await Task.Run(() =>
            {
                using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return ThirdImportWorkbook.Read(stream);
            });
            // A workbook without data lines is refused with a warning instead of opening an empty
            // import.
            if (file.Lines.Count == 0)
            {
                _notifications.Warning("Le fichier ne contient aucune fiche : remplissez une ligne par tiers sous les en-têtes du tableau.", ImportTitle);
                return null;
            }
            ThirdImportViewModel import = new(file, Path.GetFileName(path), Type, _thirdService, _notifications, _access);
            import.Completed += async (_, _) => await LoadAsync();
            return import;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException)
        {
            _notifications.Error("Le fichier ne peut pas être lu : " + exception.Message, ImportTitle);
            return null;
        }
        catch (Exception exception)
        {
            _notifications.Error(exception.GetBaseException().Message, ImportTitle);
            return null;
        }
    }

    private async Task PreviewAsync()
    {
        // A preview already in progress makes this call return at once, so repeated clicks start
        // nothing.
        if (_print.Busy.IsBusy) return;
        // The busy scope ends when the method returns, after the preview has been shown.
        using var busy = _print.Busy.Begin("Préparation de l'état…");
        await _print.PreviewAsync(Title, await ReportDataAsync(), "EtatTiers");
    }

    public string ExportFileName => ListExcelExport.FileName(Title);

    public async Task ExportExcelAsync(string path)
    {
        using var busy = _print.Busy.Begin("Export vers Excel en cours…");
        // The first item of each pair is the key of a row dictionary in ReportDataAsync, and the
        // second describes the Excel column.
        await ListExcelExport.WriteAsync(path, Title, await ReportDataAsync(),
        [
            ("Code", new ExcelColumn("Code", ExcelFormat.Text, 14)),
            ("Nom", new ExcelColumn("Nom", ExcelFormat.Text, 36)),
            ("Principal", new ExcelColumn("Tiers principal", ExcelFormat.Text, 28)),
            ("Ville", new ExcelColumn("Ville", ExcelFormat.Text, 18)),
            ("Telephone", new ExcelColumn("Téléphone", ExcelFormat.Text, 16)),
            ("Email", new ExcelColumn("E-mail", ExcelFormat.Text, 28)),
            ("Ice", new ExcelColumn("ICE", ExcelFormat.Text, 18)),
            ("Statut", new ExcelColumn("Statut", ExcelFormat.Text, 10)),
        ], _notifications);
    }

    // Toutes les fiches du type, lues page à page, avec le nom de leur tiers principal.
    private async Task<Dictionary<string, object?>> ReportDataAsync()
    {
        // Parent names arrive per page, only for that page's parents, so they are gathered across
        // all pages; a repeated id just overwrites the same entry.
        Dictionary<Guid, string> parents = [];
        // Each fetched page passes through this callback, which collects the parent names before
        // handing the page back.
        IReadOnlyList<ThirdDto> thirds = await Pager.ReadAllAsync(async (page, token) =>
        {
            PagedResult<ThirdDto> result = await _browseService.GetThirdsAsync(new BrowseThirdsQuery(page, Type), token);
            if (result.RelatedNames is not null)
            {
                foreach (var parent in result.RelatedNames) parents[parent.Key] = parent.Value;
            }

            return result;
        });
        // An Etat header (title, search filter, count label) and one Lignes row per third; status
        // is rendered as text.
        return new Dictionary<string, object?>
        {
            ["Etat"] = new Dictionary<string, object?>
            {
                ["Titre"] = IsCustomer ? "Liste des clients" : "Liste des fournisseurs",
                ["Filtres"] = string.IsNullOrWhiteSpace(SearchText) ? string.Empty : "Recherche « " + SearchText.Trim() + " »",
                ["Nombre"] = CountLabel,
            },
            ["Lignes"] = thirds.Select(third => new ThirdListItem(third, ParentName(third, parents))).Select(i => new Dictionary<string, object?>
            {
                ["Code"] = i.Code,
                ["Nom"] = i.Name,
                ["Principal"] = i.ParentName,
                ["Ville"] = i.City,
                ["Telephone"] = i.Phone,
                ["Email"] = i.Email,
                ["Ice"] = i.Ice,
                ["Statut"] = i.IsActive ? "Actif" : "Inactif",
            }).ToList(),
        };
    }

    /// <summary>
    /// Null when the third has no parent or its name is absent from the map.
    /// </summary>
    private static string? ParentName(ThirdDto third, IReadOnlyDictionary<Guid, string>? names)
        => third.ParentId is { } id ? names?.GetValueOrDefault(id) : null;

    private void Open(ThirdListItem? item)
    {
        if (item is null) return;

        _openCard(item.Third, OnCardSaved);
    }

    /// <summary>
    /// Async void because the card takes a plain Action callback.
    /// </summary>
    private async void OnCardSaved()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        await Pager.RefreshAsync();
    }

    /// <summary>
    /// The selected id is kept before clearing so the same third stays selected after a reload.
    /// </summary>
    private void ApplyPage(PagedResult<ThirdDto> page)
    {
        Guid? selectedId = SelectedItem?.Id;
        _items.Clear();
        foreach (var third in page.Items)
        {
            _items.Add(new ThirdListItem(third, ParentName(third, page.RelatedNames)));
        }

        // When the third is no longer on the page, or nothing was selected, the selection becomes
        // null.
        SelectedItem = _items.FirstOrDefault(item => item.Id == selectedId);
        OnListChanged();
    }

    private void OnListChanged()
    {
        OnPropertyChanged(nameof(CountLabel));
        OnPropertyChanged(nameof(EmptyMessage));
    }

    /// <summary>
    /// Returns whether the value changed, so callers can skip their follow-up work on no-op
    /// assignments.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
