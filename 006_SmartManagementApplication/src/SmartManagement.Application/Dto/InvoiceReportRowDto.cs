/*
 * Immutable report row joining a document's header, its third party, an optional commercial and
 * its amounts, with a remaining balance derived from the net to pay and the paid amount.
 */
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

/// <summary>
/// IsAdvance defaults to false so callers may omit it; RemainingAmount goes negative on
/// overpayment, e.g. 500 net minus 600 paid gives -100.
/// </summary>
public sealed record InvoiceReportRowDto(
    Guid DocumentId,
    DocumentType DocumentType,
    DocumentStatus Status,
    string Number,
    DateOnly Date,
    DateOnly DueDate,
    Guid ThirdId,
    string ThirdCode,
    string ThirdName,
    string Ice,
    Guid? CommercialId,
    string? CommercialName,
    decimal WithoutTaxAmount,
    decimal VatAmount,
    decimal TotalAmount,
    decimal RetentionRate,
    decimal RetentionAmount,
    decimal NetToPay,
    decimal PaidAmount,
    bool IsAdvance = false)
{
    /// <summary>Remaining = NetToPay - PaidAmount.</summary>
    public decimal RemainingAmount => NetToPay - PaidAmount;
}
