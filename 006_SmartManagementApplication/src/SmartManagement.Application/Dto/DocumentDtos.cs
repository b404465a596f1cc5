using SmartManagement.Domain.Enums;


namespace SmartManagement.Application.Dto;

// Résumé pour les listes
public sealed record CommercialDocumentSummaryDto(
    Guid Id,
    DocumentType Type,
    DocumentStatus Status,
    string Number,
    string Reference,
    DateOnly Date,
    Guid ThirdId,
    string ThirdName,
    string? ParentNumber,
    decimal WithoutTaxAmount,
    decimal VatAmount,
    decimal TotalAmount,
    decimal NetToPay,
    DateTime CreatedAt,
    Guid ExerciceId,
    string ExerciceLabel);
