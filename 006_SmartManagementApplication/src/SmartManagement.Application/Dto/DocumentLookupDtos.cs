/*
 * Immutable records carry product and third data for document lookups: products bring prices,
 * stock and price tiers, while thirds carry optional discount and payment term ids and a combined
 * display label.
 */
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

public sealed record DocumentProductDto(
    Guid Id,
    string Code,
    string Reference,
    string Designation,
    string BarCode,
    Guid? UnitId,
    Guid? VatId,
    decimal WithoutTaxPrice,
    decimal BuyingPrice,
    bool HasStockManagement,
    decimal Stock,
    IReadOnlyList<Domain.ValueObjects.ProductPriceTier> PriceTiers,
    Guid? FamilyId = null);

public sealed record DocumentThirdDto(
    Guid Id,
    string Code,
    string Name,
    Guid? FamilyId,
    Guid? CommercialId,
    decimal? DiscountRate = null,
    Guid? PaymentTermId = null)
{
    /// <summary>
    /// Rebuilt on each read from Code and Name, e.g. "C01" and "Shop" give "C01 — Shop".
    /// </summary>
    public string Label => $"{Code} — {Name}";
}
