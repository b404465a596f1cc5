/*
 * One stock movement of a product in a warehouse: integer type, quantity, unit cost and valuation,
 * with optional counterpart warehouse, source document, reason, reference and reversed movement.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class StockMovementEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public DateTime Date { get; set; }
    public int Type { get; set; }
    public Guid ProductId { get; set; }
    public Guid WarehouseId { get; set; }
    public Guid? CounterpartyWarehouseId { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>
    /// ValuationAmount is stored, not computed here from Quantity and UnitCost.
    /// </summary>
    public decimal ValuationAmount { get; set; }
    public Guid? SourceDocumentId { get; set; }
    public string? Reason { get; set; }
    public string? Reference { get; set; }
    public Guid? ReversesMovementId { get; set; }
    /// <summary>
    /// OccurredAtUtc is a DateTimeOffset, kept apart from the DateTime Date above.
    /// </summary>
    public DateTimeOffset OccurredAtUtc { get; set; }
}
