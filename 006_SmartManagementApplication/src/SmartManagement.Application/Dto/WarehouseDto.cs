/*
 * Maps a warehouse entity to a flat record, turning a null code into an empty string and copying
 * the other fields as they are.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Dto;

public sealed record WarehouseDto(Guid Id, string Code, string Name, string? Location, bool IsDefault)
{
    public static WarehouseDto FromEntity(Warehouse warehouse) => new(
        warehouse.Id, warehouse.Code ?? string.Empty, warehouse.Name, warehouse.Location, warehouse.IsDefault);
}
