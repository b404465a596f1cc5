/*
 * Carries one stock movement of a product in a warehouse, with an optional counterpart warehouse
 * and reference.
 */
namespace SmartManagement.Application.Commands;

using SmartManagement.Domain.Enums;

public sealed record CreateStockMovementCommand(DateTime Date, StockMovementType Type, Guid ProductId, Guid WarehouseId, decimal Quantity, decimal UnitCost, Guid? SourceDocumentId, string Reason, Guid? CounterpartyWarehouseId, string? Reference = null);
