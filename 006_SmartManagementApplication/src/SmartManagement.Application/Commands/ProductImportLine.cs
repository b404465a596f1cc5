/*
 * Holds one row of a product import as an immutable record; only row number, reference and
 * designation are required, and every other column defaults to null.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Numeric columns are nullable decimals, so a missing value stays distinct from zero.
/// </summary>
public sealed record ProductImportLine(
    int RowNumber,
    string Reference,
    string Designation,
    string? Family = null,
    string? Type = null,
    string? Customer = null,
    string? BarCode = null,
    string? StockManagement = null,
    decimal? BuyingPrice = null,
    decimal? SellingPrice = null,
    decimal? VatRate = null,
    decimal? Stock = null,
    decimal? MinimumStock = null,
    decimal? MaximumStock = null,
    string? Warehouse = null,
    string? PurchaseAccount = null,
    string? SalesAccount = null,
    string? Unit = null,
    string? Packaging = null,
    decimal? PackagingQuantity = null,
    string? Code = null);
