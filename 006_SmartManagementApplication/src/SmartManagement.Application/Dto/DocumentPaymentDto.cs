/*
 * Immutable record of one payment allocation on a document, with an advance flag.
 */
namespace SmartManagement.Application.Dto;

public sealed record DocumentPaymentDto(
    Guid PaymentId,
    Guid AllocationId,
    string Number,
    DateOnly Date,
    string Method,
    string? Reference,
    bool IsAdvance,
    decimal Amount);
