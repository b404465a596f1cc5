/*
 * A WPF view model for a till screen that builds a basket of line rows from a product search or a
 * barcode scan, prices each row from price tiers and promotions for the chosen customer, and keeps
 * totals, change and amount still due current. VAT rates, units, promotions and payment methods
 * are loaded asynchronously from the constructor; rows added before that finishes get a zero VAT
 * rate and no unit label. Collection and row change events are wired so that adding, removing or
 * editing quantities renumbers rows, reprices them and recomputes totals. Checkout validates the
 * rows, the payment method and the walk-in full-payment rule, records the sale through the counter
 * service, captures a ticket context, resets the window and can then preview the ticket.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Application.Mapping;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>The counter window (Ventes › Caisse): sell, reduce stock, collect cash and print a till ticket, then
/// come back for the next one.</summary>
/// <remarks>
/// It reuses the commercial document engine: the same product search (barcode included), the same line rows and the same
/// totals. A sale to the auto-created walk-in third is posted as a <see cref="DocumentType.CustomerInvoice"/> invoice and <i>reduces stock</i>
/// like any sale, but is paid in full at once (the change due back stays in the window) ; a sale to a named customer leaves what is
/// not paid as a client debt.
/// </remarks>
public sealed class CounterSaleViewModel : INotifyPropertyChanged
{
    private readonly ICounterService _counter;
    private readonly IDocumentService _documents;
    private readonly IBrowseService _browse;
    private readonly INotificationService _notifications;
    private readonly ClientAccess _access;
    private readonly IPrintCoordinator _print;
    /// <summary>
    /// Callback that opens a document window from a document type and optional id; the last
    /// argument is an action, passed here as a no-op.
    /// </summary>
    private readonly Action<DocumentType, Guid?, Action> _openDocument;

    /// <summary>
    /// Unit id to label, filled by LoadAsync and read when a new row is built; a duplicate id keeps
    /// the last label.
    /// </summary>
    private readonly Dictionary<Guid, string> _units = new();
    /// <summary>
    /// Looked up by VatId when a row joins Lines; empty until LoadAsync completes.
    /// </summary>
    private IReadOnlyList<VatRateDto> _vatRates = [];
    private IReadOnlyList<Promotion> _promotions = [];
    private Guid? _thirdId;
    /// <summary>
    /// Customer DTO whose FamilyId and DiscountRate drive pricing; ThirdId can change without this
    /// being loaded.
    /// </summary>
    private DocumentThirdDto? _third;
    private Guid? _paymentMethodId;
    private string _barCode = string.Empty;
    private DocumentTotals _totals = DocumentTotals.Zero;
    /// <summary>
    /// Null means the full total was received, so Change and Remaining are both zero.
    /// </summary>
    private decimal? _amountReceived;
    private bool _isBusy;
    private CounterSaleDto? _lastSale;
    /// <summary>
    /// Ticket context kept after Clear so the last ticket can still be printed once the basket is
    /// emptied.
    /// </summary>
    private Dictionary<string, object?>? _lastTicket;
    private bool _printAfterSale;

    public CounterSaleViewModel(
        ICounterService counter,
        IDocumentService documents,
        IBrowseService browse,
        INotificationService notifications,
        ClientAccess access,
        IPrintCoordinator print,
        Action<DocumentType, Guid?, Action> openDocument)
    {
        _counter = counter;
        _documents = documents;
        _browse = browse;
        _notifications = notifications;
        _access = access;
        _print = print;
        _openDocument = openDocument;

        // Subscribed before any row exists so every row added later gets its change handler and
        // VAT rate.
        Lines.CollectionChanged += OnLinesChanged;

        // The cast is guarded by the can-execute check, which requires a DocumentProductItem
        // parameter.
        AddProductCommand = new RelayCommand(product => AddProduct((DocumentProductItem)product!), product => !IsBusy && product is DocumentProductItem);
        ScanCommand = new RelayCommand(async _ => await ScanAsync(), _ => !IsBusy);
        RemoveLineCommand = new RelayCommand(row => Lines.Remove((DocumentLineRow)row!), row => !IsBusy && row is DocumentLineRow);
        CheckoutCommand = new RelayCommand(async _ => await CheckoutAsync(), _ => !IsBusy && HasLines && CanSell);
        NewSaleCommand = new RelayCommand(_ => Clear(), _ => !IsBusy);
        PrintTicketCommand = new RelayCommand(async _ => await PrintTicketAsync(), _ => _lastTicket is not null);
        // The null-forgiving access relies on the can-execute check, which requires a last sale.
        OpenLastInvoiceCommand = new RelayCommand(_ => _openDocument(DocumentType.CustomerInvoice, _lastSale!.InvoiceId, () => { }), _ => _lastSale is not null);

        // Fire-and-forget: LoadAsync catches its own exceptions and reports them as notifications,
        // so lookups may arrive after construction.
        _ = LoadAsync();
    }

    public ObservableCollection<DocumentLineRow> Lines { get; } = [];
    public ObservableCollection<LookupItemDto> PaymentMethods { get; } = [];

    public bool HasLines => Lines.Count > 0;

    public bool IsEmpty => !HasLines;

    public string BarCode
    {
        get => _barCode;
        // Null is stored as empty so ScanAsync can trim without a null check.
        set => Set(ref _barCode, value ?? string.Empty);
    }

    /// <summary>The chosen customer ; without one the sale goes to the walk-in (comptoir) third.</summary>
    public Guid? ThirdId
    {
        get => _thirdId;
        set
        {
            // Set returns false for an unchanged id, so nothing is repriced or re-announced.
            if (!Set(ref _thirdId, value))
            {
                return;
            }

            // Clearing the id drops the customer DTO; a non-null id does not load one, so pricing
            // keeps whatever _third already holds.
            if (value is null)
            {
                _third = null;
            }

            OnPropertyChanged(nameof(CustomerHint));
            RepriceLines();
        }
    }

    /// <summary>The chosen customer — setting it also feeds its <see cref="DocumentThirdDto.FamilyId"/>, so a client-specific
    /// tariff and promotion apply to the next prices.</summary>
    public DocumentThirdDto? SelectedThird
    {
        get => _third;
        set
        {
            // Assigned before ThirdId so the repricing run inside ThirdId's setter already sees
            // the new tariff family and discount rate.
            _third = value;
            ThirdId = value?.Id;
            // Repriced again here because ThirdId's setter returns early when the id is unchanged,
            // such as a different DTO for the same customer; this setter raises no change event of
            // its own.
            RepriceLines();
        }
    }

    public Func<string, Guid?, CancellationToken, Task<IReadOnlyList<DocumentThirdDto>>> ThirdSearch =>
        (text, id, token) => _browse.SearchThirdsAsync(new SearchThirdsQuery(ThirdType.Customer, text, id), token);

    public Func<string, CancellationToken, Task<IReadOnlyList<DocumentProductItem>>> ProductSearch => async (text, token) =>
    {
        var products = await _browse.SearchProductsAsync(
            new SearchProductsQuery(text, Id: null, StockOnly: false, Ids: null), token);
        // Each result is wrapped with its catalogue price without tax; unlike scanning, this
        // search is not limited to products in stock.
        return products.Select(product => new DocumentProductItem(product, product.WithoutTaxPrice)).ToArray();
    };

    /// <summary>Reminds the operator who the sale will be charged to — the comptoir third or a named customer.</summary>
    public string CustomerHint => ThirdId is null
        ? "Sans client choisi, la vente va au « Client comptoir » et doit être réglée en totalité."
        : "Vente au client choisi : un règlement partiel laisse le reste dû sur sa facture.";

    public Guid? PaymentMethodId
    {
        get => _paymentMethodId;
        set => Set(ref _paymentMethodId, value);
    }

    public decimal? AmountReceived
    {
        get => _amountReceived;
        set
        {
            if (Set(ref _amountReceived, value))
            {
                OnAmountsChanged();
            }
        }
    }

    public DocumentTotals Totals
    {
        get => _totals;
        private set
        {
            _totals = value;
            OnPropertyChanged();
            OnAmountsChanged();
        }
    }

    public decimal Total => Totals.NetToPay;

    /// <summary>The change to give back ; the encaissement defaults to the full total, so an untouched till owes none.</summary>
    public decimal Change => Math.Max(decimal.Zero, (AmountReceived ?? Total) - Total);

    /// <summary>What stays on the client's account once what was received is deducted.</summary>
    public decimal Remaining => Math.Max(decimal.Zero, Total - (AmountReceived ?? Total));

    public bool HasChange => Change > decimal.Zero;
    public bool HasRemaining => Remaining > decimal.Zero;

    /// <summary>
    /// Null quantities count as zero; "0.##" prints 3 as "3" and 2.5 as "2.5".
    /// </summary>
    public string ItemCountLabel => Lines.Sum(l => l.Quantity ?? decimal.Zero).ToString("0.##") + " article(s)";

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    /// <summary>
    /// Selling needs both rights: modify on documents and read on products.
    /// </summary>
    public bool CanSell => _access.Can(SecurityModule.Documents, AccessRight.Modify)
        && _access.Can(SecurityModule.Products, AccessRight.Read);

    public bool CannotSell => !CanSell;

    public CounterSaleDto? LastSale
    {
        get => _lastSale;
        private set
        {
            // The dependent label and flag are raised even when Set reports no change.
            Set(ref _lastSale, value);
            OnPropertyChanged(nameof(LastSaleLabel));
            OnPropertyChanged(nameof(HasLastSale));
        }
    }

    public bool HasLastSale => LastSale is not null;

    /// <summary>
    /// Example: NetToPay 100, Paid 60 and no change yields "…encaissé 60.00, reste dû 40.00".
    /// </summary>
    public string LastSaleLabel => LastSale is { } sale
        ? $"Dernière vente : facture {sale.InvoiceNumber}, {sale.NetToPay:N2} — encaissé {sale.Paid:N2}"
            + (sale.Change > decimal.Zero ? $", rendu {sale.Change:N2}" : string.Empty)
            + (sale.Paid < sale.NetToPay ? $", reste dû {sale.NetToPay - sale.Paid:N2}" : string.Empty)
        : string.Empty;

    public ICommand AddProductCommand { get; }
    public ICommand ScanCommand { get; }
    public ICommand RemoveLineCommand { get; }
    public ICommand CheckoutCommand { get; }
    public ICommand NewSaleCommand { get; }
    public ICommand OpenLastInvoiceCommand { get; }
    public ICommand PrintTicketCommand { get; }

    public bool PrintAfterSale
    {
        get => _printAfterSale;
        set => Set(ref _printAfterSale, value);
    }

    private async Task LoadAsync()
    {
        try
        {
            // Document lookups are fetched for customers first, then the counter's payment
            // methods, one after the other.
            var lookups = await _documents.GetLookupsAsync(ThirdType.Customer);
            var counter = await _counter.GetLookupsAsync();

            _vatRates = lookups.VatRates;
            foreach (var unit in lookups.Units)
            {
                _units[unit.Id] = unit.Label;
            }

            // Null promotions are treated as none; each DTO is mapped to a domain promotion for
            // LineDiscount.Resolve.
            _promotions = (lookups.Promotions ?? [])
                .Select(p => PromotionMapping.ToDomain(p, p.Id))
                .ToArray();

            PaymentMethods.Clear();
            foreach (var method in counter.PaymentMethods)
            {
                PaymentMethods.Add(method);
            }

            // Chosen only after the list is filled; stays null when no payment method exists.
            PaymentMethodId = DefaultMethod()?.Id;

            if (PaymentMethods.Count == 0)
            {
                _notifications.Warning("Aucun mode de paiement actif : ajoutez-en un dans Paramétrage › Modes de paiement.", "Caisse");
            }
        }
        catch (Exception ex)
        {
            _notifications.Error("La caisse n'a pas pu être préparée : " + ex.GetBaseException().Message, "Caisse");
        }
    }

    /// <summary>The most common way of paying at the counter — espèces when there is one.</summary>
    private LookupItemDto? DefaultMethod()
        => PaymentMethods.FirstOrDefault(m => new[] { "esp", "caisse", "cash" }.Any(word => m.Label.Contains(word, StringComparison.OrdinalIgnoreCase)))
            ?? PaymentMethods.FirstOrDefault();

    private void AddProduct(DocumentProductItem item)
    {
        var product = item.Product;
        // The most recent row for the same product absorbs repeated adds rather than a new row
        // being created.
        var existing = Lines.LastOrDefault(l => l.ProductId == product.Id);

        if (existing is not null)
        {
            // A null quantity counts as zero, so it becomes 1; the quantity change then runs
            // OnLineChanged, which reprices for quantity tiers.
            existing.Quantity = (existing.Quantity ?? decimal.Zero) + 1;
            return;
        }

        var row = new DocumentLineRow
        {
            ProductId = product.Id,
            Product = product,
            Reference = product.Reference ?? product.Code,
            Designation = product.Designation,
            Quantity = 1,
            UnitId = product.UnitId,
            UnitLabel = product.UnitId is { } unitId ? _units.GetValueOrDefault(unitId) : null,
            ChecksStock = true,
            VatId = product.VatId,
        };

        // Priced for quantity 1 before the row joins Lines, so these calls happen before the row's
        // change handler is attached.
        row.SetListPrice(PriceOf(product, 1));
        row.SetAutoDiscount(DiscountOf(product));

        Lines.Add(row);
    }

    /// <summary>Looks the scanned code up among the available products and adds the best ranked match.</summary>
    private async Task ScanAsync()
    {
        var code = BarCode.Trim();

        // A blank or whitespace code returns without marking the view model busy.
        if (code.Length == 0)
        {
            return;
        }

        IsBusy = true;

        try
        {
            var products = await _browse.SearchProductsAsync(
                new SearchProductsQuery(code, Id: null, StockOnly: true, Ids: null));
            // Negative ranks are dropped and the lowest rank wins; OrderBy is stable, so ties keep
            // the search order.
            var match = products
                .Select(product => new DocumentProductItem(product, product.WithoutTaxPrice))
                .Select(product => new { Product = product, Rank = product.ScanRank(code) })
                .Where(m => m.Rank >= 0)
                .OrderBy(m => m.Rank)
                .Select(m => m.Product)
                .FirstOrDefault();

            if (match is null)
            {
                _notifications.Warning($"Aucun article ne correspond au code « {code} ».", "Caisse");
                return;
            }

            AddProduct(match);
            // Cleared only after a match, so an unmatched code stays in the box to be corrected.
            BarCode = string.Empty;
        }
        catch (Exception ex)
        {
            _notifications.Error(ex.GetBaseException().Message, "Caisse");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The unit price for <paramref name="quantity"/> of the product, from its price tiers and the chosen customer's
    /// tariff category — otherwise the catalogue price.</summary>
    private decimal PriceOf(DocumentProductDto product, decimal quantity)
        => ProductPriceTier.UnitPrice(product.PriceTiers, _third?.FamilyId, quantity, product.WithoutTaxPrice);

    /// <summary>The discount the promotions give the product today, for the chosen customer.</summary>
    private LineDiscount DiscountOf(DocumentProductDto product)
        => LineDiscount.Resolve(_promotions, product.Id, product.FamilyId, _third?.FamilyId, DateOnly.FromDateTime(DateTime.Today), _third?.DiscountRate);

    /// <summary>Re-prices every line after the customer of the sale changed : the tariff category comes with the customer. A price
    /// typed by hand and a discount edited by hand always win over the price list.</summary>
    private void RepriceLines()
    {
        foreach (var row in Lines.Where(l => l.Product is not null))
        {
            // A null or zero quantity keeps the row's current list price; the discount below is
            // refreshed regardless of quantity.
            if (!row.IsPriceManual && row.Quantity is > decimal.Zero)
            {
                row.SetListPrice(PriceOf(row.Product!, row.Quantity!.Value));
            }

            if (!row.IsDiscountManual)
            {
                row.SetAutoDiscount(DiscountOf(row.Product!));
            }
        }
    }

    private async Task CheckoutAsync()
    {
        // The "not greater than zero" pattern catches null, zero and negative quantities.
        var badLine = Lines.FirstOrDefault(l => l.Quantity is not > decimal.Zero);

        if (badLine is not null)
        {
            _notifications.Warning($"Ligne {badLine.LineNumber} : saisissez une quantité positive.", "Caisse");
            return;
        }

        // A null discount passes and is sent as zero below.
        var badDiscount = Lines.FirstOrDefault(l => l.DiscountRate is < decimal.Zero or > 100);

        if (badDiscount is not null)
        {
            _notifications.Warning($"Ligne {badDiscount.LineNumber} : la remise doit être comprise entre 0 et 100 %.", "Caisse");
            return;
        }

        if (PaymentMethodId is not { } payment)
        {
            _notifications.Warning("Choisissez le mode de paiement.", "Caisse");
            return;
        }

        // With AmountReceived left null, Remaining is zero, so an untouched walk-in sale passes
        // this check.
        if (ThirdId is null && HasRemaining)
        {
            _notifications.Warning($"Le client comptoir doit tout régler ({Total:N2}). Choisissez un client pour une vente à crédit.", "Caisse");
            return;
        }

        IsBusy = true;

        try
        {
            // Quantity is non-null here after the check above; a unit price is sent only for
            // hand-typed prices, null otherwise.
            var lines = Lines
                .Select(l => new SaveCommercialDocumentLine(
                    null,
                    l.ProductId,
                    l.Quantity!.Value,
                    l.IsPriceManual ? l.UnitPrice : null,
                    l.DiscountRate ?? decimal.Zero,
                    l.VatId,
                    l.Designation,
                    l.Reference))
                .ToList();

            var sale = await _counter.RecordSaleAsync(
                new RecordCounterSaleCommand(ThirdId, lines, payment, AmountReceived ?? Total));

            LastSale = sale;
            // Built before Clear because it reads Lines, Totals, the customer and the payment
            // method, all of which Clear resets.
            _lastTicket = BuildTicket(sale);

            _notifications.Success(
                sale.Change > decimal.Zero
                    ? $"Vente enregistrée ({sale.InvoiceNumber}). Rendre {sale.Change:N2}."
                    : $"Vente enregistrée ({sale.InvoiceNumber}).",
                "Caisse");

            Clear();

            if (PrintAfterSale)
            {
                // IsBusy is still true while the ticket preview runs.
                await PrintTicketAsync();
            }
        }
        catch (Exception ex)
        {
            _notifications.Error("La vente n'a pas été enregistrée : " + ex.GetBaseException().Message, "Caisse");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The context of a till ticket — the receipt is compact, so it carries the details of the sale not of a document.</summary>
    private Dictionary<string, object?> BuildTicket(CounterSaleDto sale) => new()
    {
        ["Ticket"] = new Dictionary<string, object?>
        {
            ["Numero"] = sale.InvoiceNumber,
            ["Date"] = DateTime.Now,
            ["Client"] = _third?.Name,
            ["Mode"] = PaymentMethods.FirstOrDefault(m => m.Id == PaymentMethodId)?.Label,
            ["Recu"] = sale.Paid + sale.Change,
            ["Paye"] = sale.Paid,
            ["Rendu"] = sale.Change > decimal.Zero ? sale.Change : null,
            ["Reste"] = sale.Paid < sale.NetToPay ? sale.NetToPay - sale.Paid : null,
            ["Articles"] = Lines.Sum(l => l.Quantity ?? decimal.Zero),
        },
        ["Lignes"] = Lines.Select(l => new Dictionary<string, object?>
        {
            ["Designation"] = l.Designation,
            ["Quantite"] = l.Quantity,
            ["PrixUnitaire"] = l.UnitPriceWithTax,
            ["Remise"] = l.DiscountRate is > decimal.Zero ? l.DiscountRate : null,
            ["Montant"] = l.AmountWithTax,
        }).ToList(),
        ["Totaux"] = new Dictionary<string, object?>
        {
            ["TotalHt"] = Totals.WithoutTaxAmount,
            ["Tva"] = Totals.VatAmount,
            ["TotalTtc"] = Totals.NetToPay,
        },
    };

    private async Task PrintTicketAsync()
    {
        if (_lastTicket is null)
        {
            return;
        }

        // Previewed with the "TicketCaisse" template and the captured context.
        await _print.PreviewAsync("Ticket de caisse", _lastTicket, "TicketCaisse");
    }

    private void Clear()
    {
        // Raises OnLinesChanged, which renumbers and recomputes totals on the now empty basket.
        Lines.Clear();
        // Cleared directly because ThirdId's setter only drops the DTO when the id actually
        // changes.
        _third = null;
        ThirdId = null;
        // Announced by hand since the SelectedThird setter is bypassed here.
        OnPropertyChanged(nameof(SelectedThird));
        AmountReceived = null;
        BarCode = string.Empty;
        // Restores the default method so the next sale does not inherit the previous choice.
        PaymentMethodId = DefaultMethod()?.Id;
    }

    private void OnLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            // Removed rows are unhooked so their later edits do not touch these totals.
            foreach (DocumentLineRow row in e.OldItems)
            {
                row.PropertyChanged -= OnLineChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (DocumentLineRow row in e.NewItems)
            {
                row.PropertyChanged += OnLineChanged;
                // Rate from the loaded lookups, zero when the id is unknown or the lookups are not
                // loaded yet.
                row.VatRate = _vatRates.FirstOrDefault(v => v.Id == row.VatId)?.Rate ?? decimal.Zero;
            }
        }

        // Renumbered 1-based after every change so checkout warnings cite the row's current
        // position.
        for (var index = 0; index < Lines.Count; index++)
        {
            Lines[index].LineNumber = index + 1;
        }

        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(IsEmpty));
        RecomputeTotals();
    }

    private void OnLineChanged(object? sender, PropertyChangedEventArgs e)
    {
        var row = (DocumentLineRow)sender!;

        if (e.PropertyName is nameof(DocumentLineRow.Quantity))
        {
            // Manual prices, rows without a product and non-positive quantities skip repricing;
            // totals then follow only a WithoutTaxAmount change.
            if (row.IsPriceManual || row.Product is null || row.Quantity is not > decimal.Zero)
            {
                return;
            }

            // Selling more can cross into another quantity tier of the price list — repriced unless edited.
            row.SetListPrice(PriceOf(row.Product, row.Quantity.Value));
            RecomputeTotals();
            return;
        }

        // Any other edit that changes the row's net amount, such as price or discount, refreshes
        // the totals.
        if (e.PropertyName is nameof(DocumentLineRow.WithoutTaxAmount))
        {
            RecomputeTotals();
        }
    }

    private void RecomputeTotals()
    {
        // A counter sale has no document-level discount, extra taxes or charges, so zeros and
        // empty arrays fill those arguments; the Totals setter then raises the amount properties.
        Totals = DocumentTotals.Compute(
            Lines.Select(l => l.ToDomain()),
            decimal.Zero,
            Array.Empty<DocumentTaxLine>(),
            Array.Empty<DocumentChargeLine>(),
            decimal.Zero);
        OnPropertyChanged(nameof(ItemCountLabel));
    }

    private void OnAmountsChanged()
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(HasChange));
        OnPropertyChanged(nameof(HasRemaining));
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses default equality; returns whether the value changed so callers can chain follow-up
        // work.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
