/*
 * Replaces a product's warehouse assignments and stores its per-warehouse quantities. The request
 * is validated against the listed warehouses and the existing balances before anything is changed,
 * and product and quantities are then saved together. It returns true on success and throws a
 * DomainException on any rejection.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed record SaveProductWarehousesCommand(
    Guid ProductId,
    IReadOnlyList<Guid> WarehouseIds,
    IReadOnlyList<ProductWarehouseQuantity>? Quantities = null,
    Guid? DefaultWarehouseId = null);

public sealed class SaveProductWarehousesCommandHandler : IHandler<SaveProductWarehousesCommand, bool>
{
    private readonly IProductRepository _products;
    private readonly IWarehouseRepository _warehouses;
    private readonly IInventoryBalanceRepository _balances;
    private readonly IProductStockRepository _stockRepository;

    public SaveProductWarehousesCommandHandler(IProductRepository products, IWarehouseRepository warehouses, IInventoryBalanceRepository balances, IProductStockRepository stockRepository)
    {
        _products = products;
        _warehouses = warehouses;
        _balances = balances;
        _stockRepository = stockRepository;
    }

    public async Task<bool> HandleAsync(SaveProductWarehousesCommand command, CancellationToken cancellationToken = default)
    {
        var product = await _products.GetByIdAsync(command.ProductId, cancellationToken)
            ?? throw new DomainException("The product does not exist.");
        var available = await _warehouses.ListAsync(cancellationToken);
        // Every requested id must appear in the listed warehouses. For example, ids {A, C} against
        // available {A, B} fail on C.
        if (command.WarehouseIds.Any(id => available.All(w => w.Id != id)))
        {
            throw new DomainException("An assigned warehouse does not belong to the current company.");
        }

        // An empty list passes the check above, so stock-managed products need this separate
        // guard.
        if (product.HasStockManagement && command.WarehouseIds.Count == 0)
        {
            throw new DomainException("Select at least one warehouse for a stock-managed product.");
        }

        var balances = await _balances.ListByProductAsync(product.Id, cancellationToken);
        // A balance blocks the save only when its warehouse is being dropped and it has non-zero
        // on-hand or reserved quantity. For example, on-hand 0 with reserved 2 still fails.
        if (balances.Any(balance => !command.WarehouseIds.Contains(balance.WarehouseId)
            && (balance.OnHandQuantity != 0m || balance.ReservedQuantity != 0m)))
        {
            throw new DomainException("A warehouse with stock or reservations cannot be unassigned.");
        }

        product.ReplaceWarehouses(command.WarehouseIds);
        // With no default in the command, the product's current default is passed back in after
        // the warehouse list has been replaced.
        product.SetDefaultWarehouse(command.DefaultWarehouseId ?? product.DefaultWarehouseId);
        // Null quantities become an empty list for both validation and saving, so the list that is
        // checked is the same one that is stored.
        ProductStockValidation.Validate(
            product,
            command.Quantities ?? Array.Empty<ProductWarehouseQuantity>());
        await _stockRepository.SaveAsync(
            product,
            command.Quantities ?? Array.Empty<ProductWarehouseQuantity>(),
            cancellationToken);
        return true;
    }
}
