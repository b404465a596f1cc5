/*
 * Carries the input for registering a payment as an immutable record with value equality.
 */
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Reference and Notes have no defaults, so callers must pass null explicitly.
/// </summary>
public sealed record RegisterPaymentCommand(
    PaymentType Type, string Number, DateTime Date, Guid ThirdId, Guid ExerciceId, Guid PaymentMethodId,
    decimal Amount, bool IsAdvance, string? Reference, string? Notes);
