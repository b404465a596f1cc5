/*
 * Immutable records carry product stock data: per-warehouse quantities and average cost, opening
 * stock, quantities with an expected value defaulting to zero, and usage counts.
 */
using System.ComponentModel.DataAnnotations;

namespace SmartManagement.Application.Dto;

public sealed record ProductWarehouseDto(Guid WarehouseId, string Code, string Name, string? Location, bool IsDefault, bool IsAssigned, decimal OnHandQuantity, decimal ReservedQuantity, decimal AvailableQuantity, decimal AverageCost = 0);
public sealed record ProductOpeningStock(Guid ProductId, Guid WarehouseId, decimal Quantity, decimal UnitCost);
public sealed record ProductWarehouseQuantity(Guid WarehouseId, decimal Quantity, decimal ExpectedQuantity = 0);
/// <summary>
/// IsUsed is true when either count is positive; for example, 0 document lines and 3 stock
/// movements still yield true.
/// </summary>
public sealed record ProductUsageDto(int DocumentLines, int StockMovements) { public bool IsUsed => DocumentLines > 0 || StockMovements > 0; }
