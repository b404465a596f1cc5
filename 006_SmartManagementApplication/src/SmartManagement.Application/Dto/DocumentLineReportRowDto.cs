/*
 * Immutable row for a document-line report, holding document, third, product, family and amount
 * fields.
 */
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

public sealed record DocumentLineReportRowDto(
    Guid DocumentId,
    DocumentType DocumentType,
    DocumentStatus Status,
    string Number,
    DateOnly Date,
    Guid ThirdId,
    string ThirdCode,
    string ThirdName,
    Guid? CommercialId,
    string CommercialName,
    Guid ProductId,
    string ProductCode,
    string Designation,
    string FamilyName,
    decimal Quantity,
    decimal UnitPrice,
    decimal WithoutTaxAmount,
    decimal CostAmount,
    Guid? FamilyId = null)
{
    /// <summary>
    /// Recomputed on each read: 150 without tax minus 90 cost gives 60, and the result is negative
    /// when cost is higher.
    /// </summary>
    public decimal Margin => WithoutTaxAmount - CostAmount;
}
