namespace SmartManagement.Application.Commands;

/// <summary>Une ligne d'inventaire comptée physiquement.</summary>
public sealed record StockCountLine(string ProductCode, decimal CountedQuantity, string? Observation = null);
