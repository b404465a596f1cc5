/*
 * Bundles the input for creating a product into one record: text fields, status and category,
 * nullable Guid links to related entities, pricing, stock settings, specifications, and optional
 * tiers, warehouse and accounting data.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Positional record properties are init-only and compare by value; callers may omit the final
/// parameters, which then default to null.
/// </summary>
public sealed record CreateProductCommand(
    string Designation,
    string Reference,
    string Description,
    string BarCode,
    string ImagePath,
    ProductStatus Status,
    ProductCategory Category,
    Guid? CustomerId,
    Guid? FamilyId,
    Guid? UnitId,
    Guid? PackagingId,
    Guid? VatId,
    PriceType PriceType,
    decimal BuyingPrice,
    decimal LogisticsPrice,
    decimal PriceValue,
    bool HasStockManagement,
    decimal? MinimumStock,
    decimal? MaximumStock,
    ProductSpecifications Specifications,
    string Warranty,
    string Observation,
    IReadOnlyList<ProductPriceTier>? PriceTiers = null,
    IReadOnlyList<Guid>? WarehouseIds = null,
    IReadOnlyList<ProductWarehouseQuantity>? Quantities = null,
    Guid? DefaultWarehouseId = null,
    decimal? PackagingQuantity = null,
    string? PurchaseAccount = null,
    string? SalesAccount = null,
    string? Code = null);
