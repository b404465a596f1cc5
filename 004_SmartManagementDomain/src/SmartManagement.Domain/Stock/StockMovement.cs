using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// Un mouvement de stock — renseigné par les documents (réception, livraison, inventaire)
/// plutôt que saisi à la main.
///
/// Jamais supprimé — une contre-passation est un second mouvement du signe inverse, pour
/// que l'historique suffise à recalculer n'importe quelle quantité à n'importe quelle date.
/// </summary>
public class StockMovement : CompanyScopedAggregateRoot
{
    public DateOnly Date { get; private set; }
    public StockMovementType Type { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }

    /// <summary>L'entrepôt de destination d'un <see cref="StockMovementType.InternalTransfer"/>
    /// — <see cref="WarehouseId"/> garde l'entrepôt d'origine ; nul pour tout le reste.</summary>
    public Guid? CounterpartyWarehouseId { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitCost { get; private set; }
    public decimal ValuationAmount { get; private set; }
    public Guid? SourceDocumentId { get; private set; }
    public string? Reason { get; private set; }

    /// <summary>La marque du document d'origine que portent les écritures automatiques.</summary>
    public string? Reference { get; private set; }

    /// <summary>Non nul seulement sur la ligne que <i>crée</i> une contre-passation — elle pointe
    /// la ligne annulée, c'est tout ce qui relie les deux dans l'historique.</summary>
    public Guid? ReversesMovementId { get; private set; }

    /// <summary>Le moment où la ligne a été enregistrée, en temps absolu — maintenant, sauf s'il
    /// est donné à la création.</summary>
    public DateTimeOffset OccurredAtUtc { get; private set; }

    protected StockMovement() { }

    public StockMovement(Guid companyId, DateOnly date, StockMovementType type, Guid productId, Guid warehouseId,
        decimal quantity, decimal unitCost, Guid? sourceDocumentId = null, string? reason = null,
        Guid? counterpartyWarehouseId = null, string? reference = null, Guid? reversesMovementId = null,
        Guid? id = null, DateTimeOffset? occurredAtUtc = null)
        : base(companyId)
    {
        // Un mouvement porte toujours une quantité positive — c'est le type qui dit le sens —
        // sauf l'ajustement d'inventaire, qui peut corriger à la baisse.
        if (quantity < 0 && type != StockMovementType.Adjustment)
            throw new DomainException("Quantity must be positive for In/Out/Transfer movements.");

        Date = date;
        Type = type;
        ProductId = productId;
        WarehouseId = warehouseId;
        Quantity = quantity;
        UnitCost = unitCost;
        ValuationAmount = Math.Abs(quantity) * unitCost;
        SourceDocumentId = sourceDocumentId;
        Reason = reason;
        Reference = reference;
        ReversesMovementId = reversesMovementId;
        CounterpartyWarehouseId = counterpartyWarehouseId;

        if (id.HasValue) Id = id.Value;
        OccurredAtUtc = occurredAtUtc ?? DateTimeOffset.UtcNow;
    }
}
