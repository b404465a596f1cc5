using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Domain.ValueObjects;

// ──────────────────────────────────────────────────────────────────────────────
// Value Objects pour les documents commerciaux
// ──────────────────────────────────────────────────────────────────────────────

/// <summary>Ligne d'article dans un document commercial.</summary>
public sealed record CommercialDocumentLine(
    Guid Id,
    Guid ProductId,
    string Reference,
    string Designation,
    decimal Quantity,
    Guid? UnitId,
    decimal UnitPrice,
    decimal DiscountRate,
    Guid? VatId,
    decimal VatRate,
    decimal CostPrice = 0m,
    Guid? SourceDocumentId = null)
{
    /// <summary>Montant brut : Qty × UnitPrice.</summary>
    public decimal GrossAmount => DocumentTotals.Round(Quantity * UnitPrice);

    /// <summary>Montant HT : Qty × UnitPrice × (1 − DiscountRate/100).</summary>
    public decimal WithoutTaxAmount =>
        DocumentTotals.Round(Quantity * UnitPrice * (1 - DiscountRate / 100m));
}

/// <summary>Personne de contact associée à un document.</summary>
public record Contact(
    string? FullName,
    string? Title,
    string? JobTitle,
    string? Phone,
    string? Mobile,
    string? Email);
