/*
 * Copies a PaymentAllocation entity's id, payment and document keys, amount and allocation time
 * into an immutable record.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Dto;

public sealed record PaymentAllocationDto(
    Guid Id,
    Guid PaymentId,
    Guid DocumentId,
    decimal Amount,
    DateTimeOffset AllocatedAtUtc)
{
    /// <summary>
    /// Fields map one-to-one, unconverted; a null entity throws on the first member access.
    /// </summary>
    public static PaymentAllocationDto FromEntity(PaymentAllocation a) => new(
        a.Id,
        a.PaymentId,
        a.DocumentId,
        a.Amount,
        a.AllocatedAtUtc);
}
