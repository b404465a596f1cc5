/*
 * Holds the editable fields of one stock movement, defaulting to an incoming movement of quantity
 * 1. Its Guid fields stay Guid.Empty until a product or warehouse is picked.
 */
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>Saisie d'un mouvement de stock de <see cref="StockMovementsViewModel"/>.</summary>
public sealed class StockMovementForm
{
    public StockMovementType MovementType { get; set; } = StockMovementType.In;
    public Guid SelectedProductId { get; set; }
    public decimal Quantity { get; set; } = 1m;
    public Guid SourceWarehouseId { get; set; }
    public Guid DestinationWarehouseId { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public decimal UnitCost { get; set; }
}
