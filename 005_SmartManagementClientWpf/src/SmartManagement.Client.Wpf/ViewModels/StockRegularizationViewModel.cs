/*
 * Compares the quantities counted in an imported sheet with the stock of one chosen warehouse, and
 * submits the differences as a single regularization command. Choosing a warehouse, either in the
 * constructor or through the binding, starts LoadStockAsync. That method fetches the warehouse's
 * inventory sheet, turns each counted file line into a StockCountRow through Compare, and fills
 * Rows, which the filtered RowsView shows. A version counter drops the results of a load that a
 * later warehouse change has overtaken. CanRegularize gates submission, and RegularizeAsync sends
 * every row before raising Completed and CloseRequested.
 */
using System.Collections.ObjectModel;

using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services.Inventory;

using Mitenia.Sdk.Wpf.Utils;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Validation, by the warehouse's stock keeper, of a counting sheet: the recorded quantities are
/// compared with the stock and the differences are turned into regularization movements.
/// </summary>
public sealed class StockRegularizationViewModel : INotifyPropertyChanged
{
    private const string Title = "Régularisation de stock";

    private readonly InventoryFile _file;
    private readonly IStockMovementService _service;
    private readonly INotificationService _notifications;
    /// <summary>
    /// Read once from the access rights when the view model is built; Hint and CanRegularize both
    /// depend on it.
    /// </summary>
    private readonly bool _canRegularize;

    private Guid? _warehouseId;
    private DateTime? _date = DateTime.Today;
    private string _reference = $"INV-{DateTime.Today:yyyyMMdd}";
    private bool _isBusy;
    private bool _differencesOnly = true;
    private string _error = string.Empty;
    /// <summary>
    /// True only once a load has finished for the current warehouse; Summary, Hint and
    /// CanRegularize all check it.
    /// </summary>
    private bool _stockLoaded;
    /// <summary>
    /// Each load takes the next number; a load whose number is no longer current discards its rows,
    /// its error and its busy reset.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// Assigning WarehouseId at the end goes through the setter and starts the first load. If the
    /// choice is null, for example when the file's warehouse is absent and two warehouses exist,
    /// the value does not change, so no load starts and Summary shows the prompt.
    /// </summary>
    public StockRegularizationViewModel(
        InventoryFile file,
        string fileName,
        IReadOnlyList<WarehouseDto> warehouses,
        IStockMovementService service,
        INotificationService notifications,
        ClientAccess access)
    {
        _file = file;
        _service = service;
        _notifications = notifications;
        _canRegularize = access.Can(SecurityModule.Stock, AccessRight.Modify);

        FileName = fileName;
        Warehouses = warehouses;
        RowsView = CollectionViewSource.GetDefaultView(Rows);
        // With DifferencesOnly off every item passes; with it on, only rows flagged NeedsAttention
        // are shown.
        RowsView.Filter = item => !DifferencesOnly
            || (item is StockCountRow row && row.NeedsAttention);
        RegularizeCommand = new RelayCommand(async _ => await RegularizeAsync(), _ => CanRegularize);
        // Ignored while busy, so the window cannot close during a load or a submission.
        CancelCommand = new RelayCommand(_ => { if (!_isBusy) CloseRequested?.Invoke(this, EventArgs.Empty); });

        // The file's warehouse is preferred when it exists; otherwise a single warehouse is chosen by default.
        WarehouseId = file.WarehouseId is { } id && warehouses.Any(w => w.Id == id)
            ? id
            : warehouses.Count == 1 ? warehouses[0].Id : null;
    }

    public string FileName { get; }
    public IReadOnlyList<WarehouseDto> Warehouses { get; }
    public ObservableCollection<StockCountRow> Rows { get; } = new();
    public ICollectionView RowsView { get; }

    public ICommand RegularizeCommand { get; }
    public ICommand CancelCommand { get; }

    public string FileInfo => _file.GeneratedAt is { } generatedAt
        ? $"{FileName} — état édité le {generatedAt:dd/MM/yyyy à HH:mm}"
        : FileName;

    public Guid? WarehouseId
    {
        get => _warehouseId;
        set
        {
            // Re-selecting the same warehouse changes nothing and does not reload. The load is not
            // awaited; it catches its own exceptions and reports them through Error.
            if (!Set(ref _warehouseId, value)) return;
            Notify(nameof(WarehouseWarning));
            _ = LoadStockAsync();
        }
    }

    /// <summary>
    /// Empty when the file names an existing warehouse and the selection matches it or is still
    /// empty; otherwise it tells the user which warehouse to choose.
    /// </summary>
    public string WarehouseWarning
    {
        get
        {
            if (_file.WarehouseId is not { } fileWarehouseId)
                return "Le fichier ne précise pas d'entrepôt : choisissez celui qui a été inventorié.";
            var fileWarehouse = Warehouses.FirstOrDefault(w => w.Id == fileWarehouseId);
            if (fileWarehouse is null)
                return "L'entrepôt du fichier n'existe pas dans ce dossier : choisissez celui qui a été inventorié.";
            return WarehouseId is { } current && current != fileWarehouseId
                ? $"Attention : le fichier a été édité pour l'entrepôt {fileWarehouse.Code} - {fileWarehouse.Name}."
                : string.Empty;
        }
    }

    public DateTime? Date
    {
        get => _date;
        set
        {
            // A null date blocks CanRegularize, so the command state is raised again.
            if (Set(ref _date, value)) Notify(nameof(CanRegularize));
        }
    }

    public string Reference
    {
        get => _reference;
        set => Set(ref _reference, value);
    }

    public bool DifferencesOnly
    {
        get => _differencesOnly;
        set
        {
            if (!Set(ref _differencesOnly, value)) return;
            // Refresh re-runs the filter set up in the constructor.
            RowsView.Refresh();
        }
    }

    public string Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public bool IsIdle => !_isBusy;

    /// <summary>Lines counted in the file, those in error included.</summary>
    public int CountedCount => Rows.Count;

    /// <summary>Unsaved lines carry no quantity and are simply not regularized.</summary>
    public int IgnoredCount => _file.Lines.Count(line => !line.IsCounted);
    /// <summary>
    /// These counts are recomputed on each read and do not raise their own change notifications;
    /// NotifySummary raises them after Rows changes.
    /// </summary>
    public int DifferenceCount => Rows.Count(row => row.HasDifference);
    public int ErrorCount => Rows.Count(row => row.HasError);

    /// <summary>Lines whose stock changed since the sheet was edited : their difference has been
    /// computed again from the current stock, not the one recorded in the file.</summary>
    public int ChangedCount => Rows.Count(row => row.StockChanged);

    public string Summary => _stockLoaded
        ? $"{CountedCount} article(s) relevé(s) · {DifferenceCount} écart(s) · {ErrorCount} anomalie(s) · {IgnoredCount} non relevé(s) (ignoré(s))"
            + (ChangedCount > 0 ? $" · {ChangedCount} stock(s) modifié(s) depuis l'édition" : string.Empty)
        : "Choisissez l'entrepôt pour comparer les quantités relevées au stock.";

    /// <summary>
    /// Only the first matching case is shown. Example: with the stock loaded, the right granted,
    /// two error rows and three differences, the message asks for the file to be fixed and imported
    /// again.
    /// </summary>
    public string Hint => !_stockLoaded
        ? string.Empty
        : !_canRegularize
            ? "Vous n'avez pas le droit de valider une régularisation de stock."
            : CountedCount == 0
                ? "Aucune quantité relevée dans le fichier : complétez la colonne « Qtés relevées »."
                : ErrorCount > 0
                    ? "Corrigez les anomalies dans le fichier puis importez-le de nouveau."
                    : DifferenceCount == 0
                        ? "Aucun écart : le stock est conforme à l'inventaire."
                        : "La quantité relevée devient le stock de l'article ; chaque écart crée un mouvement de régularisation.";

    public bool CanRegularize => IsIdle
        && _canRegularize
        && _stockLoaded
        && WarehouseId is not null
        && Date is not null
        && ErrorCount == 0
        && DifferenceCount > 0;

    /// <summary>The comparison reads the stock of the chosen warehouse only — one sheet is one warehouse.</summary>
    private async Task LoadStockAsync()
    {
        // The version is bumped before clearing, so any load still awaiting the service becomes
        // stale.
        var version = ++_loadVersion;
        _stockLoaded = false;
        Rows.Clear();
        Error = string.Empty;
        NotifySummary();

        // Without a warehouse the rows stay empty and the busy state is never set.
        if (WarehouseId is not { } warehouseId) return;

        SetBusy(true);
        try
        {
            var sheet = await _service.GetInventorySheetAsync(warehouseId);
            // Another warehouse was chosen during the await, so this result belongs to the old one
            // and is dropped.
            if (version != _loadVersion) return;

            foreach (var row in Compare(sheet))
                Rows.Add(row);
            _stockLoaded = true;
        }
        catch (Exception ex)
        {
            // The innermost exception's message is shown.
            if (version == _loadVersion) Error = ex.GetBaseException().Message;
        }
        finally
        {
            // Only the current load clears busy; a stale load leaves that to the newer one, which
            // is still running.
            if (version == _loadVersion)
            {
                SetBusy(false);
                NotifySummary();
            }
        }
    }

    private IEnumerable<StockCountRow> Compare(InventorySheetDto sheet)
    {
        // Products are looked up by code, ignoring case; the first product of a repeated code is kept.
        var products = sheet.Lines
            .GroupBy(line => line.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Uncounted lines produce no row; they appear only in IgnoredCount.
        var counted = _file.Lines.Where(line => line.IsCounted).ToList();
        // A file can hold a repeated code : every such line is flagged and none is regularized.
        var duplicates = counted
            .Where(line => line.Code.Length > 0)
            .GroupBy(line => line.Code, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var line in counted)
        {
            var product = line.Code.Length == 0 ? null : products.GetValueOrDefault(line.Code);
            var designation = product?.Designation ?? line.Designation ?? string.Empty;

            string? error = null;
            // The checks run in order and the first failure wins. For example, a line with an
            // unknown code and an unreadable quantity reports only that the article was not found.
            if (line.Code.Length == 0)
                error = "Référence de l'article manquante.";
            else if (product is null)
                error = "Article introuvable ou sans gestion de stock.";
            else if (line.CountedQuantity is not { } quantity)
                error = $"Quantité relevée invalide : « {line.CountedText} ».";
            else if (quantity < 0 || decimal.Round(quantity, 4) != quantity)
                error = "La quantité relevée doit être positive (quatre décimales maximum).";
            else if (duplicates.Contains(line.Code))
                error = "Article relevé plusieurs fois.";
            else if (line.Observation?.Length > 500)
                error = "Observation trop longue (500 caractères maximum).";

            if (error is not null)
            {
                // The on-hand quantity is kept when the product was found, and is null otherwise.
                yield return new StockCountRow(line, designation, product?.OnHandQuantity, error, HasError: true);
                continue;
            }

            // Counted 8 with 10 on hand gives -2, so the status is "Manquant".
            var difference = line.CountedQuantity!.Value - product!.OnHandQuantity;
            var status = difference == 0m ? "Aucun écart" : difference > 0 ? "Surplus" : "Manquant";
            // The file keeps the stock at the time it was edited : the difference is computed from
            // the current stock, and a change since the edition is reported on the line.
            if (line.StockQuantity is { } stock && stock != product.OnHandQuantity)
                status += $" — stock modifié depuis l'édition ({Format(stock)} → {Format(product.OnHandQuantity)})";

            yield return new StockCountRow(line, designation, product.OnHandQuantity, status, HasError: false);
        }
    }

    private async Task RegularizeAsync()
    {
        // CanRegularize is checked again here, and the pattern also captures the warehouse and
        // date as non-null values.
        if (!CanRegularize || WarehouseId is not { } warehouseId || Date is not { } date) return;

        Error = string.Empty;
        SetBusy(true);
        StockRegularizationDto result;
        try
        {
            var lines = Rows
                .Select(row => new StockCountLine(row.Code, row.Counted!.Value, row.Observation))
                .ToList();
            result = await _service.RegularizeAsync(
                new RegularizeStockCommand(warehouseId, date, Reference, lines));
        }
        catch (Exception ex)
        {
            // On failure the window stays open with the message shown, and neither event is
            // raised.
            Error = ex.GetBaseException().Message;
            return;
        }
        finally
        {
            // Busy is cleared on both paths, before the success notification and the events.
            SetBusy(false);
        }

        // The counts come from the service's result, not from the local rows.
        _notifications.Success(
            $"{result.Movements.Count} mouvement(s) de régularisation enregistré(s) pour {result.CountedLines} article(s) relevé(s).",
            Title);
        Completed?.Invoke(this, EventArgs.Empty);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private static string Format(decimal value)
        => value.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);

    private void NotifySummary()
    {
        // The rows have changed, so the filter is re-run before the derived properties are raised.
        RowsView.Refresh();
        foreach (var property in new[] { nameof(CountedCount), nameof(DifferenceCount), nameof(ErrorCount),
            nameof(ChangedCount), nameof(Summary), nameof(Hint), nameof(CanRegularize) })
        {
            Notify(property);
        }
    }

    /// <summary>
    /// IsIdle and CanRegularize both depend on the busy flag.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        Notify(nameof(IsIdle));
        Notify(nameof(CanRegularize));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised only after a successful regularization, just before CloseRequested.
    /// </summary>
    public event EventHandler? Completed;

    /// <summary>Raised when the window should close.</summary>
    public event EventHandler? CloseRequested;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Uses the default comparer, so an unchanged value raises nothing. The caller's property
        // name is supplied by CallerMemberName.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(name);
        return true;
    }

    private void Notify(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
