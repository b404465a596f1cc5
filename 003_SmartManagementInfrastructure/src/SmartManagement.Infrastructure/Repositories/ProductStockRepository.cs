/*
 * Saves a product's warehouse set only when its stored stock still matches what the caller
 * expected and no quantity is changed. On relational providers, the balance rows are read and the
 * write is made inside one serializable transaction. Duplicate balances per warehouse, removal of
 * a warehouse holding stock or reservations, stale expected quantities, quantities below the
 * reserved amount and any quantity change all throw DomainException. Quantity changes have to go
 * through stock movements instead. After the checks, the product's stock total is rebuilt from the
 * balances before it is tracked, saved and committed.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Infrastructure.Persistence;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class ProductStockRepository : IProductStockRepository
{
    private readonly SmartManagementDbContext _context;

    public ProductStockRepository(SmartManagementDbContext context)
    {
        _context = context;
    }

    public async Task SaveAsync(
        Product product,
        IReadOnlyList<ProductWarehouseQuantity> quantities,
        CancellationToken cancellationToken = default)
    {
        // Non-relational providers get no transaction and skip commit and dispose.
        var transaction = _context.Database.IsRelational()
            ? await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false)
            : null;

        try
        {
            var balances = await _context.InventoryBalances
                .Where(b => b.CompanyId == product.CompanyId && b.ProductId == product.Id)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // More than one balance for a warehouse would make the SingleOrDefault lookup below
            // fail.
            if (balances.GroupBy(b => b.WarehouseId).Any(group => group.Count() > 1))
                throw new DomainException("Plusieurs soldes existent pour le même entrepôt. Une régularisation du stock est nécessaire.");

            // A warehouse can leave the product only when both on-hand and reserved quantities are
            // zero.
            if (balances.Any(b => !product.WarehouseIds.Contains(b.WarehouseId) &&
                                  (b.OnHandQuantity != decimal.Zero || b.ReservedQuantity != decimal.Zero)))
                throw new DomainException("Un entrepôt contenant du stock ou des réservations ne peut pas être retiré.");

            foreach (var quantity in quantities)
            {
                var balance = balances.SingleOrDefault(b => b.WarehouseId == quantity.WarehouseId);
                // A warehouse with no balance row counts as holding zero.
                var currentOnHand = balance?.OnHandQuantity ?? decimal.Zero;

                // If the caller expected 10 but 8 is stored, the save is rejected as stale.
                if (currentOnHand != quantity.ExpectedQuantity)
                    throw new DomainException("Le stock a été modifié depuis l'ouverture de la fiche. Rechargez l'article avant de réessayer.");

                if (quantity.Quantity < (balance?.ReservedQuantity ?? decimal.Zero))
                    throw new DomainException("La quantité stockée ne peut pas être inférieure à la quantité réservée.");

                // With 5 on hand and 2 reserved, a quantity of 5 passes while 6 is rejected here.
                if (quantity.Quantity - currentOnHand != decimal.Zero)
                    throw new DomainException("Saisissez un mouvement de stock pour modifier une quantité.");
            }

            // Sums every balance; those outside WarehouseIds are zero after the earlier check.
            product.RestoreStock(balances.Sum(b => b.OnHandQuantity));

            await ProductPersistence.TrackAsync(_context, product, cancellationToken).ConfigureAwait(false);
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            if (transaction is not null)
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // After an exception, the transaction is disposed without a commit, so its changes are
            // discarded.
            if (transaction is not null)
                await transaction.DisposeAsync();
        }
    }
}
