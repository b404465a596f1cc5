/*
 * Persistence port for payment methods: get, list, save, and a delete that reports its outcome.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IPaymentMethodRepository
{
    Task<PaymentMethod?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PaymentMethod>> ListAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(PaymentMethod method, CancellationToken cancellationToken = default);
    /// <summary>
    /// Callers must check the returned flag to know whether the deletion took place.
    /// </summary>
    Task<bool> TryDeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
