/*
 * Tracks one product's stock in one warehouse of a company: on-hand quantity, reserved quantity
 * and a weighted average unit cost. Receive adds stock and reweights the cost. Issue removes
 * stock, but never more than the unreserved amount. Regularize aligns on-hand with a physical
 * count and hands any surplus to Receive. UpdateBalance and AdjustReservation apply their changes
 * directly, with no checks. Every change calls MarkUpdated.
 */
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

public class InventoryBalance : CompanyScopedAggregateRoot
{
    public Guid ProductId { get; private set; }

    public Guid WarehouseId { get; private set; }

    public decimal OnHandQuantity { get; private set; }

    public decimal ReservedQuantity { get; private set; }

    /// <summary>
    /// With 10 on hand and 3 reserved, 7 are available.
    /// </summary>
    public decimal AvailableQuantity => OnHandQuantity - ReservedQuantity;

    public decimal AverageCost { get; private set; }

    protected InventoryBalance()
    {
    }

    public InventoryBalance(Guid id, Guid companyId, Guid productId, Guid warehouseId)
        : this(companyId, productId, warehouseId)
    {
        Id = id;
    }

    public InventoryBalance(Guid companyId, Guid productId, Guid warehouseId)
        : base(companyId)
    {
        ProductId = productId;
        WarehouseId = warehouseId;
        OnHandQuantity = decimal.Zero;
        ReservedQuantity = decimal.Zero;
        AverageCost = decimal.Zero;
    }

    /// <summary>
    /// Adds a signed quantity change and replaces the average cost outright, without reweighting.
    /// </summary>
    public void UpdateBalance(decimal quantityChange, decimal newAverageCost)
    {
        OnHandQuantity += quantityChange;
        AverageCost = newAverageCost;
        MarkUpdated();
    }

    /// <summary>
    /// Livre un apport de stock. Le coût moyen se recalcule sur l'existant et sur l'apport :
    /// sans stock, l'apport devient le coût moyen.
    /// </summary>
    public void Receive(decimal quantity, decimal unitCost)
    {
        if (quantity <= decimal.Zero || unitCost < decimal.Zero)
        {
            throw new DomainException("La quantité doit être positive et le prix ne peut pas être négatif.");
        }

        var newQuantity = OnHandQuantity + quantity;
        // Example: 10 units at 5.00, then 5 more received at 8.00, gives (50 + 40) / 15 = 6.0000.
        // The result is rounded to four decimals, with midpoints rounded away from zero.
        AverageCost = Math.Round(
            (OnHandQuantity * AverageCost + quantity * unitCost) / newQuantity,
            4,
            MidpointRounding.AwayFromZero);
        OnHandQuantity = newQuantity;
        MarkUpdated();
    }

    public void Issue(decimal quantity)
    {
        if (quantity <= decimal.Zero)
        {
            throw new DomainException("La quantité doit être strictement positive.");
        }

        // The check is against available stock, not on-hand stock, so reserved units cannot be
        // issued.
        if (quantity > AvailableQuantity)
        {
            throw new DomainException("Le stock disponible dans l'entrepôt est insuffisant.");
        }

        OnHandQuantity -= quantity;
        // Once stock reaches zero, the cost is reset. The next receipt then sets the cost from its
        // own unit price alone.
        if (OnHandQuantity == decimal.Zero)
        {
            AverageCost = decimal.Zero;
        }

        MarkUpdated();
    }

    /// <summary>
    /// Cale la quantité réelle sur le stock du livre : un surplus entre comme apport total, un
    /// manque se retranche sans toucher au coût moyen. Renvoie le delta signé, zéro quand le stock
    /// est déjà juste.
    /// </summary>
    public decimal Regularize(decimal countedQuantity, decimal unitCost)
    {
        // Rounding to four decimals must leave the value unchanged, so 1.23456 is rejected and
        // 1.2345 is accepted.
        if (countedQuantity < decimal.Zero || decimal.Round(countedQuantity, 4) != countedQuantity)
        {
            throw new DomainException("La quantité relevée doit être positive ou nulle (quatre décimales maximum).");
        }

        if (unitCost < decimal.Zero)
        {
            throw new DomainException("Le prix ne peut pas être négatif.");
        }

        if (countedQuantity < ReservedQuantity)
        {
            throw new DomainException("La quantité relevée ne peut pas être inférieure à la quantité réservée.");
        }

        var delta = countedQuantity - OnHandQuantity;
        if (delta == decimal.Zero)
        {
            return decimal.Zero;
        }

        if (delta > decimal.Zero)
        {
            // A surplus is received at unitCost, so it reweights the average cost.
            Receive(delta, unitCost);
        }
        else
        {
            // A shortage keeps the current cost. For example, with 12 on hand and 9 counted, the
            // delta is -3 and on-hand becomes 9.
            OnHandQuantity = countedQuantity;
            if (OnHandQuantity == decimal.Zero)
            {
                AverageCost = decimal.Zero;
            }

            MarkUpdated();
        }

        return delta;
    }

    /// <summary>
    /// Adds a signed change to the reserved quantity, which lowers or raises the available
    /// quantity.
    /// </summary>
    public void AdjustReservation(decimal reservedQuantityChange)
    {
        ReservedQuantity += reservedQuantityChange;
        MarkUpdated();
    }
}
