/*
 * Builds one row per warehouse from the warehouse repository, and adds a product's stock balances
 * when a product id is given. Without a product, the default and assigned flags both follow the
 * warehouse's own default flag and every quantity is zero. With a product, the flags follow the
 * product's default warehouse and its warehouse list.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Liste les entrepôts de la société et, si un produit est fourni, son stock et ses entrepôts par entrepôt.
/// </summary>
public sealed record GetProductWarehousesQuery(Guid? ProductId = null);

/// <summary>
/// Gère <see cref="GetProductWarehousesQuery"/>.
/// </summary>
public sealed class GetProductWarehousesQueryHandler : IHandler<GetProductWarehousesQuery, IReadOnlyList<ProductWarehouseDto>>
{
    private readonly IProductRepository _products;
    private readonly IWarehouseRepository _warehouses;
    private readonly IInventoryBalanceRepository _balances;

    public GetProductWarehousesQueryHandler(
        IProductRepository products,
        IWarehouseRepository warehouses,
        IInventoryBalanceRepository balances)
    {
        _products = products;
        _warehouses = warehouses;
        _balances = balances;
    }

    public async Task<IReadOnlyList<ProductWarehouseDto>> HandleAsync(GetProductWarehousesQuery query, CancellationToken cancellationToken = default)
    {
        Domain.Entities.Product? product = null;
        // Stays empty when no product id is given, so every balance lookup below finds nothing.
        IReadOnlyList<Domain.Entities.InventoryBalance> stock = Array.Empty<Domain.Entities.InventoryBalance>();
        if (query.ProductId is Guid productId)
        {
            // An unknown product id throws DomainException instead of returning an empty list.
            product = await _products.GetByIdAsync(productId, cancellationToken)
                      ?? throw new Domain.Exceptions.DomainException("The product does not exist.");
            stock = await _balances.ListByProductAsync(productId, cancellationToken);
        }

        var warehouses = await _warehouses.ListAsync(cancellationToken);
        return warehouses.Select(warehouse =>
        {
            // A warehouse with no balance row for the product gets zero quantities and zero cost.
            var balance = stock.FirstOrDefault(item => item.WarehouseId == warehouse.Id);
            var defaultWarehouse = product is not null
                ? product.DefaultWarehouseId == warehouse.Id
                : warehouse.IsDefault;
            // A warehouse counts as assigned if the product lists it or it still holds stock. For
            // example, a balance with 0 on hand but 3 reserved still marks the warehouse as
            // assigned.
            var assigned = product is null
                ? warehouse.IsDefault
                : product.WarehouseIds.Contains(warehouse.Id) || (balance is not null
                      && (balance.OnHandQuantity != 0m || balance.ReservedQuantity != 0m));
            return new ProductWarehouseDto(
                warehouse.Id,
                warehouse.Code,
                warehouse.Name,
                warehouse.Location,
                defaultWarehouse,
                assigned,
                balance?.OnHandQuantity ?? 0m,
                balance?.ReservedQuantity ?? 0m,
                balance?.AvailableQuantity ?? 0m,
                balance?.AverageCost ?? 0m);
        }).ToList();
    }
}
