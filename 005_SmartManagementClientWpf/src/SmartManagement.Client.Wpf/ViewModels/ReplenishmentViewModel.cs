/*
 * Turns replenishment data from the stock service into bindable supplier options and rows, then
 * saves one supplier order per chosen supplier through the document service. The expected order of
 * calls is LoadAsync, then Check returning null, then CreateOrdersAsync. CreateOrdersAsync does no
 * validation of its own and reads each quantity with Quantity!.Value, so a selected row with a
 * null quantity throws there. IsBusy is set for the duration of both async methods. Summary is
 * raised by hand after each of them because it depends on Rows and _isLoaded, which send no change
 * notification of their own.
 */
using System.Collections.ObjectModel;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>Assistant de réapprovisionnement : articles sous stock minimum → bons de commande groupés par fournisseur.</summary>
public sealed class ReplenishmentViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly IStockMovementService _stock;
    private readonly IDocumentService _documents;
    private readonly ClientAccess _access;
    private bool _isBusy;
    /// <summary>
    /// Stays false until the first load succeeds; until then Summary shows the loading text.
    /// </summary>
    private bool _isLoaded;

    public ReplenishmentViewModel(IStockMovementService stock, IDocumentService documents, ClientAccess access)
    {
        _stock = stock;
        _documents = documents;
        _access = access;
        Rows = [];
        Suppliers = [];
        CreatedOrders = [];
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<ReplenishmentRow> Rows { get; }
    public ObservableCollection<OptionItem<Guid>> Suppliers { get; }
    public List<CommercialDocumentDto> CreatedOrders { get; }
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    /// <summary>
    /// Evaluated on every read against the Documents module's Modify right; no change notification
    /// is raised for it.
    /// </summary>
    public bool CanCreateOrders => _access.Can(SecurityModule.Documents, AccessRight.Modify);

    public string Summary => _isLoaded
        ? (Rows.Count == 0
            ? "Aucun article sous son stock minimum (quantités en commande comprises). Le stock minimum se saisit sur la fiche article."
            : $"{Rows.Count} article(s) à réapprovisionner. Cochez les lignes, vérifiez quantités et fournisseurs, puis créez les commandes.")
        : "Chargement…";

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var dto = await _stock.GetReplenishmentAsync();
            Suppliers.Clear();
            // The Guid.Empty entry comes first as the "no supplier chosen" choice, and Check
            // treats Guid.Empty as a missing supplier.
            Suppliers.Add(new OptionItem<Guid>(Guid.Empty, "(Choisir un fournisseur)"));
            foreach (var supplier in dto.Suppliers)
                Suppliers.Add(new OptionItem<Guid>(supplier.Id, supplier.Label));

            Rows.Clear();
            foreach (var line in dto.Lines)
                Rows.Add(new ReplenishmentRow(line));

            // If GetReplenishmentAsync throws, _isLoaded keeps its previous value, the exception
            // propagates and finally still clears IsBusy.
            _isLoaded = true;
            OnPropertyChanged(nameof(Summary));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <returns>Message d'erreur, ou null si la sélection est valide.</returns>
    public string? Check()
    {
        var selected = Rows.Where(row => row.IsSelected).ToList();
        if (selected.Count == 0)
            return "Cochez au moins un article.";
        // Checks run in order (selection, then supplier, then quantity), and only the first
        // failing row's message is returned.
        var noSupplier = selected.FirstOrDefault(row => row.SupplierId == Guid.Empty);
        if (noSupplier is not null)
            return $"Choisissez le fournisseur de « {noSupplier.Line.Designation} ».";
        // The pattern `is not > 0` rejects a null quantity as well as zero or negative values, so
        // null, 0 and -2 all fail while 3 passes.
        var badQty = selected.FirstOrDefault(row => row.Quantity is not > 0);
        return badQty is null ? null : $"Saisissez une quantité positive pour « {badQty.Line.Designation} ».";
    }

    /// <summary>Crée un bon de commande par fournisseur et retire ses lignes de la liste.</summary>
    public async Task<IReadOnlyList<CommercialDocumentDto>> CreateOrdersAsync()
    {
        IsBusy = true;
        try
        {
            var created = new List<CommercialDocumentDto>();
            var today = DateOnly.FromDateTime(DateTime.Today);
            // ToList fixes the groups before any row is removed from Rows. For example, selected
            // rows A (supplier S1), B (S2) and C (S1) give two orders: one to S1 with A and C, and
            // one to S2 with B.
            foreach (var group in Rows.Where(row => row.IsSelected).GroupBy(row => row.SupplierId).ToList())
            {
                var lines = group.Select(row => new SaveCommercialDocumentLine(
                    null, row.Line.ProductId, row.Quantity!.Value, null, 0m)).ToList();
                // Each order is saved separately. If a later save throws, the orders already saved
                // stay in created and CreatedOrders, their rows are already gone from Rows, and
                // the unsaved rows remain.
                var order = await _documents.SaveAsync(new SaveCommercialDocumentCommand(
                    null, DocumentType.SupplierOrder, today, group.Key, "Réapprovisionnement",
                    CommercialId: null, ConditionId: null, ShippingModeId: null, ProjectId: null, Notes: null,
                    Discount: 0m, RetentionRate: 0m, Lines: lines));
                created.Add(order);
                // CreatedOrders keeps adding orders across calls, while created holds only this
                // call's orders.
                CreatedOrders.Add(order);
                foreach (var row in group)
                    Rows.Remove(row);
            }

            OnPropertyChanged(nameof(Summary));
            return created;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // An equal value leaves the field unchanged and raises no PropertyChanged.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}
