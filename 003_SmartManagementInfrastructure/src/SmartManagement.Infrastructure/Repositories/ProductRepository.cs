/*
 * Reads, saves and deletes products through Entity Framework Core, keeping reads and deletes to
 * the company given by the scope provider. Every read goes through ScopedProducts, which loads
 * untracked rows with their price tiers and warehouses, and EntityMappers turns each row into a
 * domain Product. Saving hands change tracking to ProductPersistence and then writes it in a
 * single SaveChanges call. Deletion first counts nothing itself: GetUsageAsync reports references,
 * while DeleteAsync removes the product's balances and promotions together with the product in one
 * save.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Persistence;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class ProductRepository : IProductRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;

    public ProductRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    public async Task<Product?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Yields null both when the id does not exist and when it belongs to another company.
        var entity = await ScopedProducts().FirstOrDefaultAsync(x => x.Id == id, cancellationToken).ConfigureAwait(false);
        return entity is null ? null : EntityMappers.ToDomain(entity);
    }

    public async Task<IReadOnlyList<Product>> ListAsync(CancellationToken cancellationToken = default)
    {
        var entities = await ScopedProducts().OrderBy(x => x.Code).ToListAsync(cancellationToken).ConfigureAwait(false);
        var products = new List<Product>();
        products.AddRange(entities.Select(x => EntityMappers.ToDomain(x)));
        return products;
    }

    public async Task<IReadOnlyList<Product>> ListByIdsAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default)
    {
        // Duplicates are dropped before the query, so [a, a, b] becomes [a, b]; ids that are
        // missing or in another company are simply absent, so the result can be shorter than the
        // input and follows no set order.
        var idList = ids.Distinct().ToList();
        var entities = await ScopedProducts().Where(x => idList.Contains(x.Id)).ToListAsync(cancellationToken).ConfigureAwait(false);
        var products = new List<Product>();
        products.AddRange(entities.Select(x => EntityMappers.ToDomain(x)));
        return products;
    }

    public async Task SaveAsync(Product product, CancellationToken cancellationToken = default)
    {
        // ProductPersistence prepares the context's change tracker for this product; nothing
        // reaches the database until the following SaveChanges.
        await ProductPersistence.TrackAsync(_context, product, cancellationToken).ConfigureAwait(false);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<ProductUsageDto> GetUsageAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var commercialLines = await _context.CommercialDocumentLines.CountAsync(l => l.ProductId == id, cancellationToken).ConfigureAwait(false);
        var commercialTaxes = await _context.CommercialDocumentTaxes.CountAsync(t => t.ProductId == id, cancellationToken).ConfigureAwait(false);
        var movements       = await _context.StockMovements.CountAsync(m => m.ProductId == id, cancellationToken).ConfigureAwait(false);
        // Balance rows with zero on hand are not counted as stock usage.
        var stockRows       = await _context.InventoryBalances.CountAsync(b => b.ProductId == id && b.OnHandQuantity != 0, cancellationToken).ConfigureAwait(false);

        // Commercial usage adds lines and taxes, stock usage adds movements and non-zero balances:
        // 2 lines, 1 tax, 3 movements and 0 non-zero balances give (3, 3).
        return new ProductUsageDto(commercialLines + commercialTaxes, movements + stockRows);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Tracked query, unlike ScopedProducts, because the entity is removed; its price tiers and
        // warehouses are loaded so they are tracked with it.
        var entity = await _context.Products
            .Include(x => x.PriceTiers)
            .Include(x => x.Warehouses)
            .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId, cancellationToken)
            .ConfigureAwait(false);

        // A missing or other-company id does nothing and raises no error.
        if (entity is null)
            return;

        // Balances and promotions are matched on product id alone and removed in the same
        // SaveChanges as the product.
        var inventoryRows = await _context.InventoryBalances.Where(b => b.ProductId == id).ToListAsync(cancellationToken).ConfigureAwait(false);
        _context.InventoryBalances.RemoveRange(inventoryRows);

        var promotions = await _context.Promotions.Where(p => p.ProductId == id).ToListAsync(cancellationToken).ConfigureAwait(false);
        _context.Promotions.RemoveRange(promotions);

        _context.Products.Remove(entity);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Untracked, so entities from here cannot be changed and saved directly.
    /// </summary>
    private IQueryable<ProductEntity> ScopedProducts()
    {
        return _context.Products
            .AsNoTracking()
            .Include(x => x.PriceTiers)
            .Include(x => x.Warehouses)
            .Where(x => x.CompanyId == _companyScope.CurrentCompanyId);
    }
}
