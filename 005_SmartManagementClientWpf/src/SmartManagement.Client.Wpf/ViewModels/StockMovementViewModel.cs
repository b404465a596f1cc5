/*
 * Backs a stock-movement screen. It lists movements filtered by date range and type, edits a new
 * movement with a live preview of stock and average cost, and starts inventory sheet export and
 * import. The constructor wires the commands and starts InitializeAsync, which loads the
 * warehouses and the first page of rows. Picking a product loads its per-warehouse balances, and
 * later edits to the type, warehouses, quantity or cost rerun UpdateSource and UpdatePreview,
 * which simulate the movement on domain InventoryBalance objects. A shared _isBusy flag, changed
 * only through SetBusy, keeps refresh, save, export and import from overlapping.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Inventory;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using Mitenia.Sdk.Wpf.Utils;
using System.Windows.Input;

namespace SmartManagement.Client.Wpf.ViewModels;

public sealed class StockMovementViewModel : INotifyPropertyChanged
{
    private readonly IStockMovementService _service;
    private readonly IProductService _products;
    private readonly IBrowseService _browseService;
    private readonly IParametersService _parameters;
    private readonly INotificationService _notifications;
    private readonly ClientAccess _access;
    /// <summary>
    /// _isBusy is the single busy guard for every async operation; it is exposed to bindings only
    /// through IsIdle.
    /// </summary>
    private bool _isBusy, _isEditorOpen;

    public StockMovementViewModel(IStockMovementService service, IProductService products, IParametersService parameters, INotificationService notifications,
        IBrowseService browseService, ClientAccess access)
    {
        _service = service; _products = products; _browseService = browseService; _parameters = parameters; _notifications = notifications; _access = access;
        // The first filter entry holds a null type meaning all types, so SelectedFilterType is
        // never null when LoadRowsAsync reads its Value.
        SelectedFilterType = FilterTypes[0];
        // CanExecute only checks that the parameter is a warehouse, and the busy test happens on
        // execution. The event only asks a subscriber to pick a target path; the actual work is in
        // ExportInventoryAsync.
        ExportInventoryCommand = new RelayCommand(item =>
        {
            if (IsIdle && item is WarehouseDto warehouse)
            {
                InventoryExportRequested?.Invoke(this, warehouse);
            }
        }, item => item is WarehouseDto);
        // Like export, this only raises an event without a path; reading the file happens in
        // ImportInventoryAsync.
        ImportInventoryCommand = new RelayCommand(_ =>
        {
            if (IsIdle)
            {
                InventoryImportRequested?.Invoke(this, EventArgs.Empty);
            }
        }, _ => access.Can(SecurityModule.Stock, AccessRight.Modify));
        RefreshCommand = new RelayCommand(async _ => await RefreshAsync());
        // Search results may not be in Products yet, so the product is added there before
        // ProductId is set. The ProductId setter starts LoadProductStockAsync, which skips ids
        // missing from Products, and SelectedProductLabel looks the label up in the same list.
        PickProductCommand = new RelayCommand(item =>
        {
            if (item is not DocumentProductItem selected) return;
            if (Products.All(product => product.Id != selected.Product.Id))
                Products.Add(new LookupItemDto(selected.Product.Id, $"{selected.Code} - {selected.Designation}"));
            ProductId = selected.Product.Id;
        }, item => IsIdle && item is DocumentProductItem);
        // From, To and SelectedFilterType are plain auto-properties, so changing them raises no
        // notification and each one is raised by hand here. Clearing leaves both dates null rather
        // than restoring the month-to-date default.
        ClearFiltersCommand = new RelayCommand(async _ =>
        {
            From = null;
            To = null;
            SelectedFilterType = FilterTypes[0];
            Notify(nameof(From)); Notify(nameof(To)); Notify(nameof(SelectedFilterType));
            await RefreshAsync();
        });
        // Ignored while busy or while an editor is already open. Setting ProductId to null starts
        // a load that clears the balances, so the preview starts empty.
        NewCommand = new RelayCommand(_ =>
        {
            if (_isBusy || IsEditorOpen) return;
            Type = StockMovementType.In; ProductId = null; WarehouseId = null; DestinationId = null;
            MovementDate = DateTime.Today; QuantityText = "1"; UnitCostText = "0"; Reference = string.Empty; Description = string.Empty; EditorError = string.Empty; IsEditorOpen = true;
            NewMovementRequested?.Invoke(this, EventArgs.Empty);
        }, _ => access.Can(SecurityModule.Stock, AccessRight.Modify));
        // Closing is refused during a save so the save can still report its error in the open
        // editor.
        CancelCommand = new RelayCommand(_ => { if (!_isBusy) IsEditorOpen = false; });
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => access.Can(SecurityModule.Stock, AccessRight.Modify));
        // Fire-and-forget: InitializeAsync catches and reports its own exceptions.
        _ = InitializeAsync();
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? NewMovementRequested;
    public event EventHandler<WarehouseDto>? InventoryExportRequested;
    public event EventHandler? InventoryImportRequested;
    public ObservableCollection<StockMovementRow> Movements { get; } = [];
    public ObservableCollection<LookupItemDto> Products { get; } = [];
    public ObservableCollection<WarehouseDto> Warehouses { get; } = [];
    /// <summary>
    /// The editor offers three movement types, while FilterTypes adds Adjustment and the null "all
    /// types" entry.
    /// </summary>
    public IReadOnlyList<OptionItem<StockMovementType>> Types { get; } =
    [
        new(StockMovementType.In, "Entrée"), new(StockMovementType.Out, "Sortie"), new(StockMovementType.Transfer, "Interne")
    ];
    public IReadOnlyList<OptionItem<StockMovementType?>> FilterTypes { get; } =
    [
        new(null, "Tous les types"), new(StockMovementType.In, "Entrée"), new(StockMovementType.Out, "Sortie"),
        new(StockMovementType.Transfer, "Interne"), new(StockMovementType.Adjustment, "Régularisation")
    ];
    public OptionItem<StockMovementType?> SelectedFilterType { get; set; } = null!;
    /// <summary>
    /// The default filter runs from the first day of the current month to today.
    /// </summary>
    public DateTime? From { get; set; } = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    public DateTime? To { get; set; } = DateTime.Today;
    public string Reference { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime? MovementDate
    {
        get => _movementDate;
        // Raises a change for a "CanSave" name after every accepted date change.
        set { if (Set(ref _movementDate, value)) Notify("CanSave"); }
    }
    private DateTime? _movementDate = DateTime.Today;
    public Guid? DestinationId
    {
        get => _destinationId;
        // The destination balance is read from _balances, so a new destination needs a preview
        // recompute.
        set { if (!Set(ref _destinationId, value)) return; Notify(nameof(TargetWarehouseId)); UpdatePreview(); }
    }
    private Guid? _destinationId;

    /// <summary>
    /// This is true only once the balances for the current ProductId have arrived; both the preview
    /// and SaveAsync require it.
    /// </summary>
    private bool _productStockLoaded;
    /// <summary>
    /// These are the per-warehouse balances of the selected product, and the array stays empty
    /// until a load completes.
    /// </summary>
    private IReadOnlyList<ProductWarehouseDto> _balances = Array.Empty<ProductWarehouseDto>();
    private decimal? _sourceStockAfter;
    private decimal? _sourceCmupAfter;
    private decimal _destinationStock;
    private decimal _destinationCmup;
    private decimal? _destinationStockAfter;
    private decimal? _destinationCmupAfter;
    private const string InventoryTitle = "Inventaire";
    public string QuantityText
    {
        get => _quantityText;
        set { if (Set(ref _quantityText, value)) UpdatePreview(); }
    }
    private string _quantityText = "1";
    public string UnitCostText
    {
        get => _unitCostText;
        set { if (Set(ref _unitCostText, value)) UpdatePreview(); }
    }
    private string _unitCostText = "0";
    public bool IsEditorOpen { get => _isEditorOpen; set => Set(ref _isEditorOpen, value); }
    public string EditorError { get => _editorError; private set => Set(ref _editorError, value); }
    private string _editorError = string.Empty;
    public bool IsIdle => !_isBusy;
    public decimal SourceStock { get => _sourceStock; private set => Set(ref _sourceStock, value); }
    private decimal _sourceStock;
    public decimal SourceCmup { get => _sourceCmup; private set => Set(ref _sourceCmup, value); }
    private decimal _sourceCmup;
    /// <summary>
    /// IsSourceEnabled is false only for In and IsDestinationEnabled is false only for Out, so
    /// Transfer and Adjustment enable both.
    /// </summary>
    public bool IsTransfer => Type == StockMovementType.Transfer;
    public bool IsSourceEnabled => Type != StockMovementType.In;
    public bool IsDestinationEnabled => Type != StockMovementType.Out;
    /// <summary>
    /// This maps onto WarehouseId by type: for In it is null because WarehouseId is then the
    /// receiving warehouse, and the setter ignores writes in that case.
    /// </summary>
    public Guid? SourceWarehouseId
    {
        get => IsSourceEnabled ? WarehouseId : null;
        set { if (IsSourceEnabled) WarehouseId = value; }
    }
    /// <summary>
    /// For In the target is WarehouseId, for Transfer it is DestinationId, and for the other types
    /// it is null. The setter writes whichever field applies and drops the value otherwise.
    /// </summary>
    public Guid? TargetWarehouseId
    {
        get => Type == StockMovementType.In ? WarehouseId : IsTransfer ? DestinationId : null;
        set
        {
            if (Type == StockMovementType.In) { WarehouseId = value; return; }
            if (IsTransfer) DestinationId = value;
        }
    }
    public decimal? SourceStockAfter { get => _sourceStockAfter; private set => Set(ref _sourceStockAfter, value); }
    public decimal? SourceCmupAfter { get => _sourceCmupAfter; private set => Set(ref _sourceCmupAfter, value); }
    public decimal DestinationStock { get => _destinationStock; private set => Set(ref _destinationStock, value); }
    public decimal DestinationCmup { get => _destinationCmup; private set => Set(ref _destinationCmup, value); }
    public decimal? DestinationStockAfter { get => _destinationStockAfter; private set => Set(ref _destinationStockAfter, value); }
    public decimal? DestinationCmupAfter { get => _destinationCmupAfter; private set => Set(ref _destinationCmupAfter, value); }
    public string PreviewError { get => _previewError; private set => Set(ref _previewError, value); }
    private string _previewError = string.Empty;
    public string WarehouseLabel => Type == StockMovementType.In ? "Entrepôt destination" : "Entrepôt source";
    public int Count => Movements.Count;
    public StockMovementType Type
    {
        get => _type;
        set
        {
            // Every property derived from Type is renotified. UpdateSource then resets the cost
            // text to the source average cost and recomputes the preview.
            if (!Set(ref _type, value)) return;
            Notify(nameof(IsTransfer)); Notify(nameof(IsSourceEnabled)); Notify(nameof(IsDestinationEnabled));
            Notify(nameof(SourceWarehouseId)); Notify(nameof(TargetWarehouseId));
            Notify(nameof(WarehouseLabel)); UpdateSource();
        }
    }
    private StockMovementType _type = StockMovementType.In;
    public Guid? ProductId
    {
        get => _productId;
        // The load is not awaited; LoadProductStockAsync compares ids after its await so that a
        // stale response is dropped.
        set { if (Set(ref _productId, value)) { Notify(nameof(SelectedProductLabel)); _ = LoadProductStockAsync(); } }
    }
    private Guid? _productId;
    public string? SelectedProductLabel => Products.FirstOrDefault(product => product.Id == ProductId)?.Label;
    /// <summary>
    /// This delegate is handed to the search control. StockOnly is false so every product can be
    /// found, and each result carries its buying price.
    /// </summary>
    public Func<string, CancellationToken, Task<IReadOnlyList<DocumentProductItem>>> ProductSearch
        => async (text, token) => (await _browseService.SearchProductsAsync(new SearchProductsQuery(text, StockOnly: false), token))
            .Select(product => new DocumentProductItem(product, product.BuyingPrice)).ToArray();
    public ICommand PickProductCommand { get; }
    public Guid? WarehouseId
    {
        get => _warehouseId;
        // Changing the warehouse moves the source balance, so both mapped ids are renotified and
        // the source figures are reloaded.
        set { if (!Set(ref _warehouseId, value)) return; Notify(nameof(SourceWarehouseId)); Notify(nameof(TargetWarehouseId)); UpdateSource(); }
    }
    private Guid? _warehouseId;
    public ICommand RefreshCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ExportInventoryCommand { get; }
    public ICommand ImportInventoryCommand { get; }

    /// <summary>
    /// The id is captured before the await. The loaded flag and balances are cleared first so that
    /// the preview and save stay blocked while the request runs.
    /// </summary>
    private async Task LoadProductStockAsync()
    {
        var id = ProductId;
        _productStockLoaded = false;
        _balances = Array.Empty<ProductWarehouseDto>();
        UpdateSource();
        try
        {
            // A null id or an id missing from Products ends here with the loaded flag still false.
            if (id is { } product && Products.Any(item => item.Id == product))
            {
                var balances = await _products.GetWarehousesAsync(id);
                // If the user chose another product during the request, this response is discarded
                // so it cannot overwrite the newer one.
                if (id != ProductId) return;
                _balances = balances;
                _productStockLoaded = true;
                // The default warehouse is preferred, then the first balance, and null if the
                // product has no balances.
                WarehouseId = balances.FirstOrDefault(w => w.IsDefault)?.WarehouseId ?? balances.FirstOrDefault()?.WarehouseId;
                // The WarehouseId setter calls UpdateSource only when the value changes, so this
                // call covers the case where it stayed the same.
                UpdateSource();
            }
        }
        catch (Exception exception)
        {
            // On failure the loaded flag stays false, so saving remains blocked until another
            // product is picked.
            _notifications.Error(exception.GetBaseException().Message, "Mouvements de stock");
        }
    }
    /// <summary>
    /// A warehouse with no balance for the product shows 0 stock and 0 cost. The unit cost text is
    /// overwritten with the average cost in up to four decimals, so 12.5 gives "12.5" and 8 gives
    /// "8". Any cost the user typed is lost when the warehouse or type changes.
    /// </summary>
    private void UpdateSource()
    {
        var source = _balances.FirstOrDefault(b => b.WarehouseId == WarehouseId);
        SourceStock = source?.OnHandQuantity ?? 0m;
        SourceCmup = source?.AverageCost ?? 0m;
        UnitCostText = SourceCmup.ToString("0.####");
        // The UnitCostText setter only previews when the text changes, so this call covers an
        // unchanged cost.
        UpdatePreview();
    }

    /// <summary>
    /// The movement is simulated on throwaway domain balances so that the preview obeys the same
    /// rules as the domain. Outputs are reset first and stay null whenever a check fails.
    /// </summary>
    private void UpdatePreview()
    {
        EditorError = string.Empty;
        DestinationCmupAfter = DestinationStockAfter = SourceCmupAfter = SourceStockAfter = null;
        var destination = _balances.FirstOrDefault(balance => balance.WarehouseId == DestinationId);
        DestinationStock = destination?.OnHandQuantity ?? 0m;
        DestinationCmup = destination?.AverageCost ?? 0m;
        PreviewError = string.Empty;
        try
        {
            // With no loaded stock, product or warehouse, the preview is left blank without an
            // error.
            if (!_productStockLoaded || ProductId is not { } productId || WarehouseId is not { } warehouseId) return;
            // The quantity must be positive with at most four decimals: 1.2345 passes, while
            // 1.23456 rounds to 1.2346, differs, and is rejected.
            if (!decimal.TryParse(QuantityText, out var quantity) || quantity <= 0 || decimal.Round(quantity, 4) != quantity)
            { PreviewError = "Saisissez une quantité positive, avec au maximum quatre décimales."; return; }
            if (!decimal.TryParse(UnitCostText, out var unitCost) || unitCost < 0)
            { PreviewError = "Saisissez un prix positif ou nul."; return; }
            var balance = new InventoryBalance(Guid.NewGuid(), productId, warehouseId);
            balance.UpdateBalance(SourceStock, SourceCmup);
            // The stored reserved quantity is copied so the simulated balance holds the same
            // reservation as the real one during Issue.
            balance.AdjustReservation(_balances.FirstOrDefault(balance => balance.WarehouseId == warehouseId)?.ReservedQuantity ?? 0m);
            // Only a receipt uses the entered cost, rounded to four decimals away from zero; Out
            // and Transfer issue from the current stock.
            if (Type == StockMovementType.In) balance.Receive(quantity, decimal.Round(unitCost, 4, MidpointRounding.AwayFromZero));
            else balance.Issue(quantity);
            if (IsTransfer)
            {
                // This is checked after the source issue, so a transfer with a bad destination
                // still reports any domain error from the issue first.
                if (DestinationId is not { } destinationId || destinationId == warehouseId)
                { PreviewError = "Choisissez deux entrepôts différents pour le transfert."; return; }
                // The target reuses the first constructor value of the source balance and receives
                // the quantity at the source average cost, not at the entered price.
                var target = new InventoryBalance(balance.CompanyId, productId, destinationId);
                target.UpdateBalance(DestinationStock, DestinationCmup);
                target.Receive(quantity, SourceCmup);
                DestinationStockAfter = target.OnHandQuantity; DestinationCmupAfter = target.AverageCost;
            }
            // The source results are set last, so any failed check leaves them null.
            SourceStockAfter = balance.OnHandQuantity; SourceCmupAfter = balance.AverageCost;
        }
        catch (DomainException exception) { PreviewError = exception.Message; }
        catch (OverflowException) { PreviewError = "La quantité ou le prix est trop élevé."; }
        finally { Notify("CanSave"); }
    }
    /// <summary>
    /// A refresh requested while busy is dropped rather than queued.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_isBusy) return;
        SetBusy(true);
        try { await LoadRowsAsync(); }
        catch (Exception exception) { _notifications.Error(exception.GetBaseException().Message, "Mouvements de stock"); }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// This does not check _isBusy, and it appends to Warehouses without clearing the list first.
    /// </summary>
    private async Task InitializeAsync()
    {
        SetBusy(true);
        try
        {
            foreach (var warehouse in await _parameters.GetWarehousesAsync()) Warehouses.Add(warehouse);
            await LoadRowsAsync();
        }
        catch (Exception exception) { _notifications.Error(exception.GetBaseException().Message, "Mouvements de stock"); }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// This has no busy or error handling of its own; each caller wraps it. Count is derived from
    /// Movements, so it is notified by hand after the rebuild.
    /// </summary>
    private async Task LoadRowsAsync()
    {
        var movements = await _service.GetAsync(new GetStockMovementsQuery(From, To, SelectedFilterType.Value));
        Movements.Clear();
        foreach (var movement in movements) Movements.Add(new StockMovementRow(movement));
        Notify(nameof(Count));
    }
    /// <summary>
    /// Save repeats the preview preconditions and also requires a date. It fails early if the
    /// balances have not loaded or the product was never added to Products.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_isBusy) return;
        if (!_productStockLoaded || Products.All(product => product.Id != ProductId))
        { EditorError = "Choisissez un article avec gestion de stock et attendez le chargement de ses entrepôts."; return; }
        if (ProductId is not { } productId || WarehouseId is not { } warehouseId || MovementDate is not { } date
            || !decimal.TryParse(QuantityText, out var quantity) || quantity <= 0 || !decimal.TryParse(UnitCostText, out var unitCost) || unitCost < 0)
        { EditorError = "Renseignez l'article, l'entrepôt, la date, une quantité positive et un prix valide."; return; }
        if (IsTransfer && (DestinationId == null || DestinationId == WarehouseId))
        { EditorError = "Choisissez deux entrepôts différents pour le transfert."; return; }
        EditorError = string.Empty; SetBusy(true);
        try
        {
            // DestinationId is sent only for transfers, so a destination left over from an earlier
            // transfer edit is not sent with In or Out.
            await _service.CreateAsync(new CreateStockMovementCommand(date, Type, productId, warehouseId, quantity, unitCost,
                null, Description, IsTransfer ? DestinationId : null, Reference));
            _notifications.Success("Mouvement enregistré.", "Mouvements de stock");
            // The editor closes before the reload, so a reload failure is shown as a notification
            // rather than as EditorError.
            IsEditorOpen = false;
            await LoadRowsAsync();
        }
        catch (Exception exception)
        {
            if (IsEditorOpen) EditorError = exception.GetBaseException().Message;
            else _notifications.Error(exception.GetBaseException().Message, "Mouvements de stock");
        }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// A "CanSave" change is raised together with IsIdle so that the save state refreshes on every
    /// busy change.
    /// </summary>
    private void SetBusy(bool busy) { _isBusy = busy; Notify(nameof(IsIdle)); Notify("CanSave"); }

    /// <summary>
    /// The caller supplies the path after handling InventoryExportRequested. The workbook is built
    /// on the thread pool to keep the UI responsive.
    /// </summary>
    public async Task ExportInventoryAsync(WarehouseDto warehouse, string path)
    {
        if (_isBusy) return;
        SetBusy(true);
        try
        {
            var sheet = await _service.GetInventorySheetAsync(warehouse.Id);
            var bytes = await Task.Run(() => InventoryWorkbook.Write(sheet));
            await File.WriteAllBytesAsync(path, bytes);
            _notifications.Success(
                $"État de stock édité : {sheet.Lines.Count} article(s). Complétez la colonne « Qtés relevées » puis importez le fichier.", InventoryTitle);
            // The saved file is opened with its associated application. A Win32Exception, for
            // example when no application is associated, is ignored because the file is already
            // written.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { }
        }
        catch (IOException exception)
        {
            // An IOException on write gets a message suggesting that the file may be open
            // elsewhere.
            _notifications.Error("Impossible d'enregistrer le fichier (est-il ouvert dans Excel ?) : " + exception.Message, InventoryTitle);
        }
        catch (Exception exception)
        {
            _notifications.Error(exception.GetBaseException().Message, InventoryTitle);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Returns null when busy or on any failure, so the caller must check the result before showing
    /// a regularization.
    /// </summary>
    public async Task<StockRegularizationViewModel?> ImportInventoryAsync(string path)
    {
        if (_isBusy) return null;
        SetBusy(true);
        try
        {
            var file = await Task.Run(() =>
            {
                // The share flags let the file be read even while another program keeps it open.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return InventoryWorkbook.Read(stream);
            });
            // Warehouses can be empty if the initial load failed, so it is retried here before the
            // list is copied.
            if (Warehouses.Count == 0) await InitializeWarehousesAsync();
            var regularization = new StockRegularizationViewModel(
                file, Path.GetFileName(path), Warehouses.ToList(), _service, _notifications, _access);
            // After the regularization completes the rows reload, but the reload is skipped if the
            // view model is busy at that moment.
            regularization.Completed += async (_, _) => await RefreshAsync();
            return regularization;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException)
        {
            _notifications.Error("Le fichier ne peut pas être lu : " + exception.Message, InventoryTitle);
            return null;
        }
        catch (Exception exception)
        {
            _notifications.Error(exception.GetBaseException().Message, InventoryTitle);
            return null;
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Has no busy or error handling; the calling try block reports any failure.
    /// </summary>
    private async Task InitializeWarehousesAsync()
    {
        foreach (var warehouse in await _parameters.GetWarehousesAsync()) Warehouses.Add(warehouse);
    }
    /// <summary>
    /// Returns false for an equal value so setters skip dependent work, such as UpdateSource
    /// assigning the same cost text again.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    { if (EqualityComparer<T>.Default.Equals(field, value)) return false; field = value; Notify(name); return true; }
    private void Notify(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
