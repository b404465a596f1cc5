namespace SmartManagement.Application.Dto;

/// <summary>
/// Pago disponible con su importe pendiente por aplicar.
/// </summary>
public sealed record AvailablePaymentDto(
    Guid PaymentId,
    string Number,
    DateOnly Date,
    string Method,
    bool IsAdvance,
    decimal Amount,
    decimal RemainingAmount);
