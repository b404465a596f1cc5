/*
 * Flattens a Payment entity into an immutable record, turning Type and Status into their ToString
 * text and mapping each allocation through PaymentAllocationDto.FromEntity.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Dto;

public sealed record PaymentDto(
    Guid Id,
    Guid CompanyId,
    string Type,
    string Status,
    string Number,
    DateOnly Date,
    Guid ThirdId,
    Guid ExerciceId,
    Guid PaymentMethodId,
    decimal Amount,
    decimal AllocatedAmount,
    decimal RemainingAmount,
    bool IsAdvance,
    string Reference,
    string Notes,
    IReadOnlyList<PaymentAllocationDto> Allocations,
    string? BankName = null,
    string? AccountHolder = null,
    DateOnly? DueDate = null)
{
    /// <summary>
    /// ToList copies the mapped allocations into a new list before wrapping it read-only, so later
    /// changes to the entity's collection do not reach this record; bank name, holder and due date
    /// pass through and may be null.
    /// </summary>
    public static PaymentDto FromEntity(Payment p) => new(
        p.Id, p.CompanyId, p.Type.ToString(), p.Status.ToString(), p.Number,
        p.Date, p.ThirdId, p.ExerciceId, p.PaymentMethodId, p.Amount,
        p.AllocatedAmount, p.RemainingAmount, p.IsAdvance, p.Reference, p.Notes,
        p.Allocations.Select(PaymentAllocationDto.FromEntity).ToList().AsReadOnly(),
        p.BankName, p.AccountHolder, p.DueDate);
}
