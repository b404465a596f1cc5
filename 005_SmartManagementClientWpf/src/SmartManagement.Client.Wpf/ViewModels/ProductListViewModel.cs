/*
 * Drives the product catalogue screen: it fetches products page by page through the pager, shows
 * the current page as rows sorted by code, and exposes commands to create, open, delete, print and
 * import products. Every load goes through the pager's fetch delegate, and the pager hands each
 * page to ApplyPage, which rebuilds the row collection. Changing the status filter or the search
 * text goes through the pager, and its property changes refresh the loading flag, count and empty
 * message. Save callbacks from the product card, bulk deletion and completed imports all end in a
 * reload. Print and Excel export re-read every page that matches the current filter instead of
 * using the visible page.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Import;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Services.Spreadsheets;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Data;
using Mitenia.Sdk.Wpf.Utils;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.ViewModels;

public sealed class ProductListViewModel : INotifyPropertyChanged
{
    private const string ListTitle = "Produits";
    private readonly IBrowseService _browseService;
    private readonly IProductService _productService;
    private readonly INotificationService _notifications;
    private readonly IPrintCoordinator _print;
    private readonly ClientAccess _access;
    private readonly Action<ProductDto, Action> _openCard;
    private readonly ObservableCollection<ProductListItem> _items = new();
    private string _searchText = string.Empty;
    private OptionItem<ProductStatus?> _statusFilter;
    private ProductListItem? _selectedItem;
    private bool _isLoading;

    public ProductListViewModel(IBrowseService browseService, IProductService productService, INotificationService notifications, IPrintCoordinator print, Action<ProductDto, Action> openCard, ClientAccess access)
    {
        _browseService = browseService;
        _productService = productService;
        _notifications = notifications;
        _print = print;
        _access = access;
        _openCard = openCard;
        StatusFilters =
        [
            new OptionItem<ProductStatus?>(null, "Tous les statuts"),
            new OptionItem<ProductStatus?>(ProductStatus.Active, "Actifs"),
            new OptionItem<ProductStatus?>(ProductStatus.Published, "Publiés"),
            new OptionItem<ProductStatus?>(ProductStatus.Archived, "Archivés"),
        ];
        // The first option, with a null status, is the default, and the StatusFilter setter falls
        // back to it when given null.
        _statusFilter = StatusFilters[0];

        // The view wraps only the rows of the current page, so the ascending sort on Code orders
        // those rows and not the whole catalogue.
        Items = CollectionViewSource.GetDefaultView(_items);
        Items.SortDescriptions.Add(new SortDescription(nameof(ProductListItem.Code), ListSortDirection.Ascending));
        // The fetch delegate reads StatusFilter.Value each time it runs, so a newly chosen status
        // applies to the next page request; errors are reported with the innermost exception's
        // message.
        Pager = new(
            (page, token) => _browseService.GetProductsAsync(new BrowseProductsQuery(page, StatusFilter.Value), token),
            ApplyPage,
            exception => _notifications.Error(exception.GetBaseException().Message, title: ListTitle));
        // Any pager property change copies the pager's loading state and re-raises CountLabel and
        // EmptyMessage, since both depend on pager state.
        Pager.PropertyChanged += (_, _) =>
        {
            IsLoading = Pager.IsLoading;
            OnListChanged();
        };
        // A null product passed to the card callback stands for a new product; OnCardSaved is
        // passed so that saving reloads the list.
        NewCommand = new RelayCommand(_ => _openCard(null!, OnCardSaved), _ => access.Can(SecurityModule.Products, AccessRight.Modify));
        // The command parameter wins when it is a row, for example a double-clicked line;
        // otherwise the current SelectedItem is opened.
        OpenCommand = new RelayCommand(
            item => Open(item as ProductListItem ?? SelectedItem),
            item => item is ProductListItem || SelectedItem is not null);
        // Enabled only when not loading, at least one row is in the multi-selection and the user
        // has the Delete right on products. SetSelection re-queries this condition.
        DeleteCommand = new RelayCommand(async _ => await DeleteSelectionAsync(), _ => !IsLoading && _selectedItems.Count > 0 && access.Can(SecurityModule.Products, AccessRight.Delete));
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);
        PrintCommand = new RelayCommand(async _ => await PreviewAsync(), _ => !IsLoading);
        DownloadTemplateCommand = new RelayCommand(_ => TemplateDownloadRequested?.Invoke(this, EventArgs.Empty));
        ImportCommand = new RelayCommand(_ => ImportRequested?.Invoke(this, EventArgs.Empty), _ => access.Can(SecurityModule.Products, AccessRight.Modify));
        // The initial load is started without awaiting; errors reach the user through the pager's
        // error callback.
        _ = LoadAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Caption => "Catalogue";

    public string Title => ListTitle;

    public string CountLabel
    {
        get
        {
            int count = Pager.TotalCount;
            // Uses the pager's total, not the rows on screen: 0 gives "0 articles", 1 gives "1
            // article", 250 gives "250 articles".
            return count == 1 ? "1 article" : $"{count} articles";
        }
    }

    /// <summary>
    /// Null while loading or while the view shows rows. Otherwise an empty page gets the first-use
    /// hint, and a page with rows that the view hides gets the no-match text.
    /// </summary>
    public string? EmptyMessage => IsLoading || !Items.IsEmpty
        ? null
        : _items.Count == 0
            ? "Aucun article pour le moment. Cliquez sur « Nouvel article » pour créer le premier, ou importez votre catalogue depuis Excel (« Importer »)."
            : "Aucun article ne correspond à la recherche.";

    public ICollectionView Items { get; }

    public PaginationViewModel<ProductDto> Pager { get; }

    public IReadOnlyList<OptionItem<ProductStatus?>> StatusFilters { get; }

    public OptionItem<ProductStatus?> StatusFilter
    {
        get => _statusFilter;
        set
        {
            // Set returns false for an unchanged value, so the pager is reset only on a real
            // change.
            if (!Set(ref _statusFilter, value ?? StatusFilters[0])) return;
            Pager.Reset();
        }
    }

    public ProductListItem? SelectedItem
    {
        get => _selectedItem;
        set => Set(ref _selectedItem, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // The pager is told about the search only when the text actually changes.
            if (!Set(ref _searchText, value)) return;
            Pager.Search(value);
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // EmptyMessage depends on IsLoading, so it must be re-raised whenever the flag flips.
            if (!Set(ref _isLoading, value)) return;
            OnPropertyChanged(nameof(EmptyMessage));
        }
    }

    public ICommand NewCommand { get; }

    public ICommand OpenCommand { get; }

    public ICommand DeleteCommand { get; }

    public event EventHandler? TemplateDownloadRequested;

    public event EventHandler? ImportRequested;

    /// <summary>
    /// Multi-selection rows for bulk delete, kept apart from the single SelectedItem and replaced
    /// wholesale by SetSelection.
    /// </summary>
    private IReadOnlyList<ProductListItem> _selectedItems = Array.Empty<ProductListItem>();

    public void SetSelection(IReadOnlyList<ProductListItem> items)
    {
        _selectedItems = items;
        // The delete command's enabled state reads this list, so WPF is asked to query CanExecute
        // again.
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task DeleteSelectionAsync()
    {
        // L'instantané est capturé avant le 1er await (les lignes peuvent se déplacer dans le DataGrid).
        if (await BulkDelete.RunAsync(_selectedItems.ToArray(), item => item.Code + " – " + item.Designation, item => _productService.DeleteAsync(item.Id), _notifications, ListTitle, ("article", "articles")))
        {
            // The list reloads only when the bulk delete reports true.
            await LoadAsync();
        }
    }

    public ICommand RefreshCommand { get; }

    public ICommand ClearSearchCommand { get; }

    public ICommand PrintCommand { get; }

    public ICommand DownloadTemplateCommand { get; }

    public ICommand ImportCommand { get; }

    /// <summary>
    /// Writes the blank import template, reports success, then tries to open the file in the
    /// program associated with it. Save failures caused by an IOException get a message suggesting
    /// the file may be open in Excel.
    /// </summary>
    public async Task SaveTemplateAsync(string path)
    {
        try
        {
            await File.WriteAllBytesAsync(path, ProductImportWorkbook.Template());
            _notifications.Success("Gabarit enregistré : une ligne par article (seule la désignation est obligatoire), puis « Importer un fichier ».", ImportTitle);
            try
            {
                // UseShellExecute lets the shell pick the program from the file extension instead
                // of running the path as an executable.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Win32Exception)
            {
                // Aucune application pour les .xlsx : le fichier reste utilisable d'un autre poste.
            }
        }
        catch (IOException exception)
        {
            _notifications.Error("Impossible d'enregistrer le fichier (est-il ouvert dans Excel ?) : " + exception.Message, ImportTitle);
        }
        catch (Exception exception)
        {
            _notifications.Error(exception.GetBaseException().Message, ImportTitle);
        }
    }

    public async Task<ProductImportViewModel?> ReadImportFileAsync(string path)
    {
        try
        {
            // The workbook is parsed on a thread pool thread. The share flags let it be opened
            // while another program still holds the file for writing.
            ProductImportFile file = await Task.Run(() =>
            {
                using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return ProductImportWorkbook.Read(stream);
            });
            // A workbook with no product lines yields a warning and null instead of an empty
            // import dialog.
            if (file.Lines.Count == 0)
            {
                _notifications.Warning("Le fichier ne contient aucun article : remplissez une ligne par article sous les en-têtes du tableau.", ImportTitle);
                return null;
            }
            // The caller receives the import view model. When its import finishes, the list
            // reloads.
            ProductImportViewModel import = new(file, Path.GetFileName(path), _productService, _notifications, _access);
            import.Completed += async (_, _) => await LoadAsync();
            return import;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException)
        {
            // I/O, invalid data and Open XML package errors get a "cannot be read" message; any
            // other error shows its innermost message. Both cases return null.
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
        // Returns at once if a print or export already holds the busy indicator. The using
        // releases the indicator after the preview, even on failure.
        if (_print.Busy.IsBusy) return;
        using var busy = _print.Busy.Begin("Préparation de l'état…");
        await _print.PreviewAsync(ListTitle, await ReportDataAsync(), "EtatArticles");
    }

    public string ExportFileName => ListExcelExport.FileName("Articles");

    public async Task ExportExcelAsync(string path)
    {
        // The busy indicator is released in finally, so a failed write does not leave the screen
        // marked busy.
        var busy = _print.Busy.Begin("Export vers Excel en cours…");
        try
        {
            await WriteExcelAsync(path);
        }
        finally
        {
            busy.Dispose();
        }
    }

    private async Task WriteExcelAsync(string path)
    {
        // The first element of each pair must match a key of the row dictionaries built in
        // ReportDataAsync. The numeric StockQuantite is exported rather than the Stock text.
        await ListExcelExport.WriteAsync(path, ListTitle, await ReportDataAsync(),
        [
            ("Code", new ExcelColumn("Code", ExcelFormat.Text, 14)),
            ("Reference", new ExcelColumn("Référence", ExcelFormat.Text, 16)),
            ("Designation", new ExcelColumn("Désignation", ExcelFormat.Text, 40)),
            ("CodeBarres", new ExcelColumn("Code-barres", ExcelFormat.Text, 16)),
            ("Famille", new ExcelColumn("Famille", ExcelFormat.Text, 18)),
            ("Statut", new ExcelColumn("Statut", ExcelFormat.Text, 12)),
            ("PrixAchat", new ExcelColumn("Prix d'achat", ExcelFormat.Amount, 13)),
            ("PrixHt", new ExcelColumn("Prix HT", ExcelFormat.Amount, 13)),
            ("PrixTtc", new ExcelColumn("Prix TTC", ExcelFormat.Amount, 13)),
            ("Marge", new ExcelColumn("Marge %", ExcelFormat.Percent, 10)),
            ("StockQuantite", new ExcelColumn("Stock", ExcelFormat.Quantity, 10)),
        ], _notifications);
    }

    // Les données des états imprimé/aperçu : l'intégralité des lignes correspondant au filtre en cours,
    // lues page à page, avec le même libellé de famille que l'écran.
    private async Task<Dictionary<string, object?>> ReportDataAsync()
    {
        // The status is captured once so that every page read for the report uses the same filter,
        // even if the user changes it mid-read.
        ProductStatus? status = StatusFilter.Value;
        Dictionary<Guid, string> families = [];
        IReadOnlyList<ProductDto> products = await Pager.ReadAllAsync(async (page, token) =>
        {
            PagedResult<ProductDto> result = await _browseService.GetProductsAsync(new BrowseProductsQuery(page, status), token);
            if (result.RelatedNames is not null)
            {
                // Family names from all pages are merged; a name repeated on a later page
                // overwrites the earlier entry.
                foreach (var family in result.RelatedNames) families[family.Key] = family.Value;
            }

            return result;
        });
        // With status "Actifs" and search "  vis ", the filter line reads "Actifs – Recherche «
        // vis »"; null entries are dropped before joining.
        string?[] filters = [StatusFilter.Value is null ? null : StatusFilter.Label, string.IsNullOrWhiteSpace(SearchText) ? null : "Recherche « " + SearchText.Trim() + " »"];
        return new Dictionary<string, object?>
        {
            ["Etat"] = new Dictionary<string, object?>
            {
                ["Titre"] = "Catalogue des articles",
                ["Filtres"] = string.Join(" – ", filters.Where(f => f is not null)),
                ["Nombre"] = CountLabel,
            },
            ["Lignes"] = products.Select(product => new ProductListItem(product, product.FamilyId is { } id ? families.GetValueOrDefault(id) : null)).Select(i => new Dictionary<string, object?>
            {
                ["Code"] = i.Code,
                ["Reference"] = i.Reference,
                ["Designation"] = i.Designation,
                ["CodeBarres"] = i.BarCode,
                ["Famille"] = i.FamilyName,
                ["Statut"] = i.StatusLabel,
                ["PrixAchat"] = i.BuyingPrice,
                ["PrixHt"] = i.WithoutTaxPrice,
                ["PrixTtc"] = i.Price,
                ["Marge"] = i.Margin,
                ["Stock"] = i.StockLabel,
                ["StockQuantite"] = i.Stock,
            }).ToList(),
        };
    }

    private void Open(ProductListItem? item)
    {
        // A null item does nothing, which covers the OpenCommand fallback when no row is selected.
        if (item is null) return;

        _openCard(item.Product, OnCardSaved);
    }

    /// <summary>
    /// Async void because the card expects a plain Action callback.
    /// </summary>
    private async void OnCardSaved()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        await Pager.RefreshAsync();
    }

    private const string ImportTitle = "Import des articles";

    private void ApplyPage(PagedResult<ProductDto> page)
    {
        // The selection is kept by Id across reloads. If the selected product is not on the new
        // page, SelectedItem becomes null.
        Guid? selectedId = SelectedItem?.Id;
        _items.Clear();
        foreach (var product in page.Items)
        {
            // The family name comes from the page's related names; a product with no family, or an
            // unknown id, gets null.
            _items.Add(new ProductListItem(product, product.FamilyId is { } id ? page.RelatedNames?.GetValueOrDefault(id) : null));
        }

        SelectedItem = _items.FirstOrDefault(item => item.Id == selectedId);
        OnListChanged();
    }

    private void OnListChanged()
    {
        OnPropertyChanged(nameof(CountLabel));
        OnPropertyChanged(nameof(EmptyMessage));
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses default equality; an equal value raises no notification and makes callers skip
        // their follow-up work.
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
