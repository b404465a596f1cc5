/*
 * Immutable record of one product's identity, family and on-hand quantity.
 */
namespace SmartManagement.Application.Dto;

public sealed record InventorySheetLineDto(
    Guid ProductId,
    string Code,
    string Designation,
    string? Family,
    decimal OnHandQuantity);
