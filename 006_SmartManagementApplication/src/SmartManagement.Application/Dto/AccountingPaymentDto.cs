/*
 * Sealed positional record carrying one payment's details, with value-based equality across all
 * eight fields.
 */
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

public sealed record AccountingPaymentDto(
    Guid Id,
    string Number,
    DateOnly Date,
    PaymentType Type,
    Guid ThirdId,
    decimal Amount,
    string MethodName,
    bool IsCash);
