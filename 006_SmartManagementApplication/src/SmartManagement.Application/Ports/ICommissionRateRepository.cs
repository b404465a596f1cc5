/*
 * Persistence port for commission rates: list all of them, fetch one, save, or delete by id.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface ICommissionRateRepository
{
    Task<IReadOnlyList<CommissionRate>> ListAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so callers must handle a missing rate.
    /// </summary>
    Task<CommissionRate?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task SaveAsync(CommissionRate rate, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
