namespace SmartManagement.Application.Dto;

/// <summary>
/// Full warehouse-level inventory sheet.
/// </summary>
public sealed record InventorySheetDto(
    Guid WarehouseId,
    string WarehouseCode,
    string WarehouseName,
    DateTime GeneratedAt,
    IReadOnlyList<InventorySheetLineDto> Lines);
