/*
 * Carries a document's payments, available payments, and its paid, remaining and credited totals
 * as one immutable value.
 */
namespace SmartManagement.Application.Dto;

/// <summary>
/// Callers may omit CreditedAmount, which then defaults to zero.
/// </summary>
public sealed record DocumentPaymentsDto(
    IReadOnlyList<DocumentPaymentDto> Payments,
    IReadOnlyList<AvailablePaymentDto> AvailablePayments,
    decimal PaidAmount,
    decimal RemainingAmount,
    decimal CreditedAmount = 0m);
