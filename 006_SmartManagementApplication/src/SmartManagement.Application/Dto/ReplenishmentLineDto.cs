/*
 * Immutable record describing one product's stock, stock bounds, packaging, buying price and
 * optional supplier.
 */
namespace SmartManagement.Application.Dto;

/// <summary>
/// OnOrder and SuggestedQuantity are 0 when callers omit them; MaximumStock, PackagingQuantity and
/// SupplierId may be null, but MinimumStock may not.
/// </summary>
public sealed record ReplenishmentLineDto(
    Guid ProductId,
    string ProductCode,
    string Designation,
    string FamilyName,
    string UnitLabel,
    decimal Stock,
    decimal MinimumStock,
    decimal? MaximumStock,
    decimal? PackagingQuantity,
    decimal BuyingPrice,
    Guid? SupplierId,
    decimal OnOrder = 0m,
    decimal SuggestedQuantity = 0m);
