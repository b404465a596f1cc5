/*
 * Persistence port for stock movement entities: get by id, list all, and save.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IStockMovementRepository
{
    /// <summary>
    /// The result is nullable for ids with no match.
    /// </summary>
    Task<StockMovement?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<StockMovement>> ListAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(StockMovement movement, CancellationToken cancellationToken = default);
}
