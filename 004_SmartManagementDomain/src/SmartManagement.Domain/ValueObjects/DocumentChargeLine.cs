using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.ValueObjects;

/// <summary>Ligne de frais dans un document commercial.</summary>
public sealed record DocumentChargeLine(
    Guid Id,
    Guid ChargeTypeId,
    string Label,
    decimal? Rate,
    decimal Amount,
    Guid? VatId,
    decimal VatRate)
{
    public decimal VatAmount => DocumentTotals.Round(Amount * VatRate / 100m);
}

/// <summary>Ligne de taxe dans un document commercial.</summary>
public sealed record DocumentTaxLine(
    Guid Id,
    Guid TaxTypeId,
    string Label,
    Guid? ProductId,
    decimal Rate,
    decimal Amount = 0m);
