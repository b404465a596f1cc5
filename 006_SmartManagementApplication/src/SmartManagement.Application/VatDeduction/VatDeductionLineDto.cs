namespace SmartManagement.Application.Dto;

/// <summary>
/// Une ligne du relevé de déduction TVA.
/// </summary>
public sealed record VatDeductionLineDto(
    int Order,
    string InvoiceNumber,
    string Designation,
    decimal WithoutTaxAmount,
    decimal VatAmount,
    decimal TotalAmount,
    string SupplierTaxIdentifier,
    string SupplierName,
    string SupplierIce,
    decimal Rate,
    int PaymentModeCode,
    DateOnly PaymentDate,
    DateOnly InvoiceDate);
