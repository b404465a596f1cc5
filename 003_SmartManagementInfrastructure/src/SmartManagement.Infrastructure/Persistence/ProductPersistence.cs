/*
 * Stages a product with its price tiers and warehouse links for saving: a new product is inserted
 * whole, a loaded one is updated. Price tiers are reconciled by Id, so they are removed, updated
 * in place or added. Warehouse links are matched by WarehouseId and are only removed or added, so
 * a link present on both sides keeps its stored values.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Persistence;

internal static class ProductPersistence
{
    internal static async Task TrackAsync(SmartManagementDbContext context, Product product, CancellationToken cancellationToken)
    {
        var entity = product.ToEntity();
        var existing = await context.Products
            .Include(item => item.PriceTiers)
            .Include(item => item.Warehouses)
            .FirstOrDefaultAsync(item => item.Id == entity.Id, cancellationToken).ConfigureAwait(false);
        if (existing is null) { await context.Products.AddAsync(entity, cancellationToken).ConfigureAwait(false); return; }

        context.Entry(existing).CurrentValues.SetValues(entity);
        // The concurrency check on Etag then uses the version the caller held, not the one just
        // loaded.
        context.Entry(existing).Property(item => item.Etag).OriginalValue = entity.Etag;
        foreach (var tier in existing.PriceTiers.Where(tier => entity.PriceTiers.All(item => item.Id != tier.Id)).ToList())
        { existing.PriceTiers.Remove(tier); context.Remove(tier); }
        foreach (var tier in entity.PriceTiers)
        {
            var row = existing.PriceTiers.FirstOrDefault(item => item.Id == tier.Id);
            if (row is null) { existing.PriceTiers.Add(tier); context.Entry(tier).State = EntityState.Added; }
            else context.Entry(row).CurrentValues.SetValues(tier);
        }
        foreach (var warehouse in existing.Warehouses
            .Where(warehouse => entity.Warehouses.All(item => item.WarehouseId != warehouse.WarehouseId)).ToList())
        { existing.Warehouses.Remove(warehouse); context.Remove(warehouse); }
        // The test runs against existing as it grows, so incoming duplicates of one WarehouseId
        // add a single link.
        foreach (var warehouse in entity.Warehouses
            .Where(warehouse => existing.Warehouses.All(item => item.WarehouseId != warehouse.WarehouseId)))
        { existing.Warehouses.Add(warehouse); context.Entry(warehouse).State = EntityState.Added; }
    }
}
