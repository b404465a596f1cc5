/*
 * Snapshots stock for one product in one warehouse (on-hand, reserved and available quantities and
 * average cost) as an immutable record built from the domain entity.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Dto;

public sealed record InventoryBalanceDto(
    Guid Id,
    Guid CompanyId,
    Guid ProductId,
    Guid WarehouseId,
    decimal OnHandQuantity,
    decimal ReservedQuantity,
    decimal AvailableQuantity,
    decimal AverageCost
)
{
    /// <summary>
    /// AvailableQuantity is taken as the entity reports it and is not recomputed here from the
    /// on-hand and reserved quantities.
    /// </summary>
    public static InventoryBalanceDto FromEntity(InventoryBalance balance) => new(
        balance.Id,
        balance.CompanyId,
        balance.ProductId,
        balance.WarehouseId,
        balance.OnHandQuantity,
        balance.ReservedQuantity,
        balance.AvailableQuantity,
        balance.AverageCost
    );
}
