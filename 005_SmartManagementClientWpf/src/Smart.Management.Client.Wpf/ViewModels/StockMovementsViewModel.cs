using System.Collections.ObjectModel;
using Mitenia.Sdk.Wpf.ViewModels;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.ViewModels;

public sealed class StockMovementsViewModel : ListViewModel
{
    private readonly IStockMovementService _api;
    private readonly IReferenceLookupService _lookups;
    public StockMovementForm Form { get; } = new();
    public ObservableCollection<OptionItem<Guid>> Products { get; } = [];
    public ObservableCollection<OptionItem<Guid>> Warehouses { get; } = [];
    public ObservableCollection<OptionItem<Guid>> Users { get; } = [];

    public StockMovementsViewModel(IStockMovementService api, IReferenceLookupService lookups, ClientAccess access)
        : base(access, SecurityModule.StockMovements) { _api = api; _lookups = lookups; }

    protected override async Task CoreLoadAsync(CancellationToken cancellationToken = default)
    {
        await LoadReferencesAsync(cancellationToken);
        Collection(await _api.GetStockMovementsAsync(cancellationToken), static row => new StockMovementRow(row));
    }

    private async Task LoadReferencesAsync(CancellationToken cancellationToken)
    {
        var references = await _lookups.GetReferencesAsync(cancellationToken);
        Products.Clear();
        Warehouses.Clear();
        Users.Clear();
        foreach (var product in references.Products) Products.Add(new OptionItem<Guid>(product.Id, product.Label));
        foreach (var warehouse in references.Warehouses) Warehouses.Add(new OptionItem<Guid>(warehouse.Id, warehouse.Label));
        foreach (var user in references.Users) Users.Add(new OptionItem<Guid>(user.Id, user.Label));
    }

    public async Task SaveAsync()
    {
        var userId = Users.Count == 0 ? Guid.Empty : Users[0].Value;
        var productId = System.Collections.Generic.EqualityComparer<Guid>.Default.Equals(Form.SelectedProductId, default) ? Products.FirstOrDefault()?.Value ?? Guid.Empty : Form.SelectedProductId;
        if (productId == Guid.Empty || Form.SourceWarehouseId == Guid.Empty) throw new InvalidOperationException("Choisissez un article et un magasin source.");
        await _api.SaveStockMovementAsync(new SaveStockMovementCommand(Form.MovementType, productId, Form.Quantity, Form.SourceWarehouseId, Form.DestinationWarehouseId == Guid.Empty ? null : Form.DestinationWarehouseId, Form.Reference, Form.Comment, userId, Form.UnitCost == 0 ? null : Form.UnitCost));
    }

    public override async Task SaveCurrentAsync() => await SaveAsync();
}

public sealed record StockMovementRow(SmartManagement.Application.Dto.StockMovementListItemDto Data)
{
    public string TypeLabel => Data.Type switch { StockMovementType.Entry => "Entrée", StockMovementType.Exit => "Sortie", StockMovementType.Transfer => "Interne", _ => "Régularisation" };
    public string ProductLabel => $"{Data.ProductCode} - {Data.ProductName}";
}
