/*
 * Persistence port for inventory balances keyed by a product and warehouse pair, read one at a
 * time or listed per product or per warehouse.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IInventoryBalanceRepository
{
    /// <summary>
    /// The result is nullable, so callers must handle a pair that has no balance yet.
    /// </summary>
    Task<InventoryBalance?> GetByProductAndWarehouseAsync(Guid productId, Guid warehouseId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<InventoryBalance>> ListByProductAsync(Guid productId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<InventoryBalance>> ListByWarehouseAsync(Guid warehouseId, CancellationToken cancellationToken = default);
    Task SaveAsync(InventoryBalance balance, CancellationToken cancellationToken = default);
}
