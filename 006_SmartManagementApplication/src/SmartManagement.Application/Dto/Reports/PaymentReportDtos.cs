using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

/// <summary>Fila del listado de pagos y cobros, con el importe pendiente de aplicación.</summary>
public sealed record PaymentReportRowDto(
    Guid PaymentId,
    PaymentType Type,
    PaymentStatus Status,
    string Number,
    DateOnly Date,
    Guid ThirdId,
    string ThirdCode,
    string ThirdName,
    Guid? CommercialId,
    string? CommercialName,
    string MethodName,
    string? Reference,
    DateOnly? DueDate,
    bool IsAdvance,
    decimal Amount,
    decimal AllocatedAmount)
{
    /// <summary>Importe aún sin aplicar a documentos.</summary>
    public decimal RemainingAmount => Amount - AllocatedAmount;
}
