/*
 * Stock-movement list screen built on ListViewModel and tied to the Stock security module. Each
 * load first refreshes the product, warehouse and user option lists, then fills the base
 * collection with StockMovementRow wrappers around the queried movements. SaveAsync turns Form
 * into a movement-creation command, and SaveCurrentAsync routes the base class's save to it.
 * StockMovementRow adds display labels on top of the list DTO.
 */
using SmartManagement.Client.Wpf.Services;
using System.Collections.ObjectModel;
using Mitenia.Sdk.Wpf.ViewModels;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.ViewModels;

public sealed class StockMovementsViewModel : ListViewModel
{
    private readonly IStockMovementService _api;
    private readonly IProductService _products;
    private readonly IParametersService _parameters;
    private readonly IAccountService _accounts;
    public StockMovementForm Form { get; } = new();
    public ObservableCollection<OptionItem<Guid>> Products { get; } = [];
    public ObservableCollection<OptionItem<Guid>> Warehouses { get; } = [];
    public ObservableCollection<OptionItem<Guid>> Users { get; } = [];

    public StockMovementsViewModel(IStockMovementService api, IProductService products, IParametersService parameters, IAccountService accounts, ClientAccess access)
        : base(access, SecurityModule.Stock) { _api = api; _products = products; _parameters = parameters; _accounts = accounts; }

    protected override async Task CoreLoadAsync(CancellationToken cancellationToken = default)
    {
        // The reference lists are refreshed before the movement query on every load, so the
        // options match the latest data.
        await LoadReferencesAsync(cancellationToken);
        Collection(await _api.GetAsync(new GetStockMovementsQuery(), cancellationToken), static row => new StockMovementRow(row));
    }

    private async Task LoadReferencesAsync(CancellationToken cancellationToken)
    {
        // The three service calls are awaited one after another while the tuple is built. The
        // lists are cleared only after all three have returned, so a failed call leaves the
        // previous options in place.
        var references = (Products: (await _products.GetProductsAsync(cancellationToken)).Select(p => new LookupItemDto(p.Id, $"{p.Code} - {p.Designation}")),
            Warehouses: (await _parameters.GetWarehousesAsync(cancellationToken)).Select(w => new LookupItemDto(w.Id, w.Name)),
            Users: (await _accounts.ListAsync(cancellationToken)).Select(u => new LookupItemDto(u.Id, u.DisplayName)));
        Products.Clear();
        Warehouses.Clear();
        Users.Clear();
        foreach (var product in references.Products) Products.Add(new OptionItem<Guid>(product.Id, product.Label));
        foreach (var warehouse in references.Warehouses) Warehouses.Add(new OptionItem<Guid>(warehouse.Id, warehouse.Label));
        foreach (var user in references.Users) Users.Add(new OptionItem<Guid>(user.Id, user.Label));
    }

    public async Task SaveAsync()
    {
        var productId = Form.SelectedProductId;
        // Guid.Empty means no selection; product and source warehouse are required, while the
        // destination is optional.
        if (productId == Guid.Empty || Form.SourceWarehouseId == Guid.Empty) throw new InvalidOperationException("Choisissez un article et un magasin source.");
        // The command's date is today's date with no time part, and a Guid.Empty destination is
        // sent as null. Form is not reset after the save.
        await _api.CreateAsync(new CreateStockMovementCommand(DateTime.Today, Form.MovementType, productId, Form.SourceWarehouseId, Form.Quantity, Form.UnitCost, null, Form.Comment, Form.DestinationWarehouseId == Guid.Empty ? null : Form.DestinationWarehouseId, Form.Reference));
    }

    public override async Task SaveCurrentAsync() => await SaveAsync();
}

public sealed record StockMovementRow(SmartManagement.Application.Dto.StockMovementListItemDto Data)
{
    /// <summary>
    /// Any type other than In, Out or Transfer falls through to the last label.
    /// </summary>
    public string TypeLabel => Data.Type switch { StockMovementType.In => "Entrée", StockMovementType.Out => "Sortie", StockMovementType.Transfer => "Interne", _ => "Régularisation" };
    /// <summary>
    /// ProductCode "P01" with ProductName "Bolt" gives "P01 - Bolt".
    /// </summary>
    public string ProductLabel => $"{Data.ProductCode} - {Data.ProductName}";
}
