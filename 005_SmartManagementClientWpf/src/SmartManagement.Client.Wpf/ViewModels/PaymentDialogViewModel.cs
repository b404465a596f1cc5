/*
 * Drives a dialog that settles one third party's open invoices, either for their full selected
 * total or for a typed amount, optionally with an advance. InitializeAsync loads the active
 * payment methods and then the open invoices. Changing the third reloads the invoices. A change to
 * the method, date, mode, amount, advance flag or a row's selection goes through Recompute.
 * Recompute asks PaymentDistribution for the allocated and advance totals and spreads the
 * allocation over the selected rows in list order. A shared version counter lets only the newest
 * invoice load touch state, and a successful save raises Saved.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>State and commands for the partial payment dialog.</summary>
public sealed class PaymentDialogViewModel : INotifyPropertyChanged
{
    private readonly IPaymentService _payments;
    private readonly IParametersService _parameters;
    private readonly IBrowseService _browseService;
    private Guid? _thirdId;
    private Guid? _methodId;
    private DateTime? _date = DateTime.Today;
    private bool _isAutomatic = true;
    private string _manualAmountText = string.Empty;
    private bool _allowAdvance;
    private bool _isBusy;
    private bool _loadFailed;
    private string? _error;
    private string? _validationError;
    /// <summary>
    /// Incremented by each invoice load; a load whose captured value no longer matches drops its
    /// results and leaves the busy flag and recompute to the newer load.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<ThirdDto> Thirds { get; } = new();
    public ObservableCollection<PaymentMethodDto> Methods { get; } = new();
    public ObservableCollection<PaymentInvoiceRow> Invoices { get; } = new();

    public PaymentDialogViewModel(
        IPaymentService payments, IParametersService parameters, IBrowseService browseService,
        ThirdType side)
    {
        _payments = payments;
        _parameters = parameters;
        _browseService = browseService;
        Side = side;
        // SaveAsync repeats the CanSave check, so an execution that gets past a stale CanExecute
        // result still does nothing.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanSave);
        SelectAllCommand = new RelayCommand(_ =>
        {
            // If any row is unselected, every row is selected; if all are already selected, all
            // are cleared. Each changed row triggers Recompute through OnInvoiceChanged.
            var select = Invoices.Any(row => !row.IsSelected);
            foreach (var row in Invoices) row.IsSelected = select;
        }, _ => IsReady && Invoices.Count > 0);
        RefreshCommand = new RelayCommand(async _ => await LoadInvoicesAsync(), _ => IsReady && ThirdId.HasValue);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? Saved;

    public ThirdType Side { get; }
    public string Title => Side == ThirdType.Customer ? "Règlement client / acompte" : "Règlement fournisseur / acompte";
    public string ThirdLabel => Side == ThirdType.Customer ? "Client" : "Fournisseur";
    /// <summary>
    /// Search delegate for the third picker, always restricted to this dialog's Side.
    /// </summary>
    public Func<string, Guid?, CancellationToken, Task<IReadOnlyList<DocumentThirdDto>>> ThirdSearch
        => (text, id, token) => _browseService.SearchThirdsAsync(
            new SearchThirdsQuery(Side, text, id), token);

    public PaymentDto? Result { get; private set; }
    public ICommand SaveCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand RefreshCommand { get; }

    public Guid? ThirdId
    {
        get => _thirdId;
        // The load is not awaited. LoadInvoicesAsync stores its own failures in Error, and it
        // keeps the rows that are already selected selected by document id.
        set { if (Set(ref _thirdId, value)) _ = LoadInvoicesAsync(); }
    }

    public Guid? MethodId
    {
        get => _methodId;
        set { if (Set(ref _methodId, value)) Recompute(); }
    }

    public DateTime? Date
    {
        get => _date;
        set { if (Set(ref _date, value)) Recompute(); }
    }

    public string? Reference { get; set; }
    public string? BankName { get; set; }
    public string? AccountHolder { get; set; }
    public DateTime? DueDate { get; set; }
    public string? Notes { get; set; }

    public bool IsAutomatic
    {
        get => _isAutomatic;
        set
        {
            if (!Set(ref _isAutomatic, value)) return;
            // Switching to manual with no text seeds the field with the current total. For
            // example, selected rows of 100 and 50.25 give "150.25", written without group
            // separators so it parses back. Automatic mode displays the total with N2 grouping
            // instead.
            if (!value && string.IsNullOrWhiteSpace(_manualAmountText))
                _manualAmountText = SelectedTotal.ToString("0.00", CultureInfo.CurrentCulture);
            OnPropertyChanged(nameof(IsManual));
            Recompute();
        }
    }

    public bool IsManual
    {
        get => !IsAutomatic;
        set => IsAutomatic = !value;
    }

    public bool AllowAdvance
    {
        get => _allowAdvance;
        set { if (Set(ref _allowAdvance, value)) Recompute(); }
    }

    public string AmountText
    {
        get => IsAutomatic ? SelectedTotal.ToString("N2", CultureInfo.CurrentCulture) : _manualAmountText;
        // Ignored in automatic mode, so typing there cannot change the amount.
        set { if (!IsAutomatic && Set(ref _manualAmountText, value)) Recompute(); }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(IsReady));
            OnPropertyChanged(nameof(CanSave));
            // Makes WPF re-query CanExecute for the three commands, which all depend on IsReady.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsReady => !IsBusy;

    /// <summary>
    /// Requiring Result to be null blocks a second save after one has succeeded.
    /// </summary>
    public bool CanSave => IsReady && !_loadFailed && Result is null
        && ThirdId.HasValue && MethodId.HasValue && Date.HasValue && _validationError is null;

    /// <summary>
    /// Sums the full outstanding amount of the selected rows, whatever was actually allocated.
    /// </summary>
    public decimal SelectedTotal => Invoices.Where(row => row.IsSelected)
        .Sum(row => row.Item.OutstandingAmount);

    public decimal AllocatedAmount { get; private set; }
    public decimal AdvanceAmount { get; private set; }
    /// <summary>
    /// The part of the selection left uncovered, never below zero. For example, 150 selected with
    /// 120 allocated leaves 30.
    /// </summary>
    public decimal UnpaidAmount => Math.Max(0m, SelectedTotal - AllocatedAmount);

    /// <summary>
    /// A load or save error is shown in preference to a validation message.
    /// </summary>
    public string? Error => _error ?? _validationError;
    public string InvoiceCount => $"Factures à régler ({Invoices.Count(row => row.IsSelected)} / {Invoices.Count})";

    public async Task InitializeAsync(Guid? thirdId, Guid? documentId)
    {
        IsBusy = true;
        try
        {
            var methods = await _parameters.GetPaymentMethodsAsync();
            foreach (var method in methods.Where(method => method.IsActive))
                Methods.Add(method);
            // Setting the field directly avoids the ThirdId setter's own load, so the load below
            // can preselect documentId instead.
            _thirdId = thirdId;
            OnPropertyChanged(nameof(ThirdId));
            // A single active method is preselected through the setter, so Recompute runs.
            if (Methods.Count == 1) MethodId = Methods[0].Id;
            await LoadInvoicesAsync(documentId);
            // This check runs after the load because LoadInvoicesAsync clears _loadFailed and
            // _error, which would wipe a flag set earlier.
            if (Methods.Count == 0)
            {
                _loadFailed = true;
                _error = "Aucun mode de paiement actif. Ajoutez-en dans Paramétrage > Modes de paiement.";
            }
        }
        catch (Exception ex) { _loadFailed = true; _error = ex.GetBaseException().Message; }
        finally { IsBusy = false; Recompute(); }
    }

    private async Task LoadInvoicesAsync(Guid? selectedDocumentId = null)
    {
        var version = ++_loadVersion;
        IsBusy = true;
        _error = null;
        _loadFailed = false;
        // Either only the given document is preselected, or the rows selected before the reload
        // stay selected.
        var selectedIds = selectedDocumentId.HasValue
            ? [selectedDocumentId.Value]
            : Invoices.Where(row => row.IsSelected).Select(row => row.Item.DocumentId).ToHashSet();
        // Unsubscribing before clearing stops the discarded rows from triggering Recompute.
        foreach (var row in Invoices) row.PropertyChanged -= OnInvoiceChanged;
        Invoices.Clear();
        try
        {
            if (ThirdId is { } thirdId)
            {
                var items = await _payments.GetOpenItemsAsync(thirdId);
                // A newer load started during the await; returning here also skips the finally
                // block's work, because the versions differ.
                if (version != _loadVersion) return;
                var type = Side == ThirdType.Customer ? DocumentType.CustomerInvoice : DocumentType.SupplierInvoice;
                // Only invoices of the type matching Side are kept, compared by enum name. The
                // date, number and id ordering is stable and sets the order in which Recompute
                // fills the rows.
                foreach (var item in items.Where(item => item.DocumentType == type.ToString())
                             .OrderBy(item => item.DocumentDate).ThenBy(item => item.DocumentNumber)
                             .ThenBy(item => item.DocumentId))
                {
                    // IsSelected is set before subscribing, so building the rows does not
                    // recompute once per row.
                    var row = new PaymentInvoiceRow(item) { IsSelected = selectedIds.Contains(item.DocumentId) };
                    row.PropertyChanged += OnInvoiceChanged;
                    Invoices.Add(row);
                }
            }
        }
        catch (Exception ex) { if (version == _loadVersion) { _loadFailed = true; _error = ex.GetBaseException().Message; } }
        finally { if (version == _loadVersion) { IsBusy = false; Recompute(); } }
    }

    /// <summary>
    /// Returns null in automatic mode. Unparsable text throws a DomainException, which Recompute
    /// turns into the validation message.
    /// </summary>
    private decimal? ManualAmount()
    {
        if (IsAutomatic) return null;
        return decimal.TryParse(_manualAmountText, NumberStyles.Number, CultureInfo.CurrentCulture, out var value)
            ? value : throw new DomainException("Saisissez un montant valide.");
    }

    private void Recompute()
    {
        // The totals are reset first, so a rejected distribution leaves them and every row at
        // zero.
        AllocatedAmount = 0m;
        AdvanceAmount = 0m;
        _validationError = null;
        try
        {
            var distribution = PaymentDistribution.Compute(
                Invoices.Where(row => row.IsSelected).Select(row => row.Item.OutstandingAmount),
                ManualAmount(), AllowAdvance);
            AllocatedAmount = distribution.AllocatedAmount;
            AdvanceAmount = distribution.AdvanceAmount;
        }
        catch (DomainException ex) { _validationError = ex.Message; }
        // Fills the selected rows greedily in list order. For example, 120 allocated over selected
        // rows of 100 and 50 gives 100, then 20; unselected rows get 0.
        var remaining = AllocatedAmount;
        foreach (var row in Invoices)
        {
            row.AllocatedAmount = row.IsSelected ? Math.Min(remaining, row.Item.OutstandingAmount) : 0m;
            remaining -= row.AllocatedAmount;
        }
        // Notifies every property derived from the totals, the selection or the validation state.
        foreach (var property in new[] { nameof(AmountText), nameof(SelectedTotal), nameof(AllocatedAmount),
                     nameof(AdvanceAmount), nameof(UnpaidAmount), nameof(InvoiceCount), nameof(Error), nameof(CanSave) })
            OnPropertyChanged(property);
        CommandManager.InvalidateRequerySuggested();
    }

    private void OnInvoiceChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(PaymentInvoiceRow.IsSelected)) Recompute();
    }

    private async Task SaveAsync()
    {
        if (!CanSave) return;
        IsBusy = true;
        try
        {
            // The non-null assertions rely on the CanSave check above, which requires a third, a
            // method and a date.
            Result = await _payments.SettleAsync(new SettleInvoicesCommand(
                Side, ThirdId!.Value, DateOnly.FromDateTime(Date!.Value), MethodId!.Value,
                Invoices.Where(row => row.IsSelected).Select(row => row.Item.DocumentId).ToArray(),
                ManualAmount(), AllowAdvance, Reference, Notes, BankName, AccountHolder,
                DueDate is { } due ? DateOnly.FromDateTime(due) : null));
        }
        catch (Exception ex) { _error = ex.GetBaseException().Message; OnPropertyChanged(nameof(Error)); }
        finally { IsBusy = false; }
        // Raised only after a successful save, once the busy flag is already cleared.
        if (Result is not null) Saved?.Invoke(this, EventArgs.Empty);
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returning false on an equal value suppresses the notification and lets callers skip side
        // effects such as reloading or recomputing.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
