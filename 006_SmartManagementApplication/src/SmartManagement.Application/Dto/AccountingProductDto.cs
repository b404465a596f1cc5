/*
 * Record pairing a product id with sales and purchase accounts, either of which may be null.
 */
namespace SmartManagement.Application.Dto;

public sealed record AccountingProductDto(
    Guid Id,
    string? SalesAccount,
    string? PurchaseAccount);
