using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

/// <summary>
/// Read model returned by <c>StockMovement</c> endpoints.
/// </summary>
/// <param name="Id">Unique identifier.</param>
/// <param name="CompanyId">Identifier of the owning company.</param>
/// <param name="Date">Business date.</param>
/// <param name="Type">Business type.</param>
/// <param name="ProductId">Identifier of the related product.</param>
/// <param name="WarehouseId">Identifier of the related warehouse.</param>
/// <param name="CounterpartyWarehouseId">Identifier of the related counterparty warehouse.</param>
/// <param name="Quantity">Moved quantity.</param>
/// <param name="UnitCost">Cost per unit.</param>
/// <param name="ValuationAmount">Valuation amount of the movement.</param>
/// <param name="SourceDocumentId">Identifier of the related source document.</param>
/// <param name="Reason">Human-readable reason.</param>
/// <param name="OccurredAtUtc">Point in UTC time when the movement occurred.</param>
/// <param name="Reference">External reference or business code.</param>
/// <param name="ReversesMovementId">Identifier of the movement this one reverses.</param>
public sealed record StockMovementDto(
    Guid Id,
    Guid CompanyId,
    DateTime Date,
    StockMovementType Type,
    Guid ProductId,
    Guid WarehouseId,
    Guid? CounterpartyWarehouseId,
    decimal Quantity,
    decimal UnitCost,
    decimal ValuationAmount,
    Guid? SourceDocumentId,
    string Reason,
    DateTimeOffset OccurredAtUtc,
    string? Reference = null,
    Guid? ReversesMovementId = null)
{
    /// <summary>
    /// Maps every field one-to-one without recomputing anything, so quantity, unit cost and
    /// valuation amount keep the entity's signs and rounding. The business date becomes midnight of
    /// that day with DateTimeKind.Unspecified and is not converted to UTC. OccurredAtUtc keeps its
    /// offset and is the only field here that holds a time of day.
    /// </summary>
    public static StockMovementDto FromEntity(StockMovement movement) => new(
        movement.Id,
        movement.CompanyId,
        movement.Date.ToDateTime(TimeOnly.MinValue),
        movement.Type,
        movement.ProductId,
        movement.WarehouseId,
        movement.CounterpartyWarehouseId,
        movement.Quantity,
        movement.UnitCost,
        movement.ValuationAmount,
        movement.SourceDocumentId,
        movement.Reason,
        movement.OccurredAtUtc,
        movement.Reference,
        movement.ReversesMovementId);
}
