namespace SmartManagement.Application.Dto;

/// <summary>
/// Paiement d'un document pris en compte dans le relevé de déduction TVA.
/// </summary>
public sealed record VatDeductionPaymentDto(
    Guid DocumentId,
    DateOnly PaymentDate,
    string MethodName,
    decimal Amount);
