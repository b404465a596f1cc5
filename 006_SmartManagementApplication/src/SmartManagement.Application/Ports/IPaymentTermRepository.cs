/*
 * Persistence port for payment terms: get, list, save, and a delete that reports success as a
 * bool.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IPaymentTermRepository
{
    /// <summary>
    /// The result is nullable for ids with no match.
    /// </summary>
    Task<PaymentTerm?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PaymentTerm>> ListAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(PaymentTerm term, CancellationToken cancellationToken = default);
    Task<bool> TryDeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
