/*
 * Loads the data a product catalogue import needs for the current company, then writes the
 * import's results in one transaction. LoadAsync matches the import keys against product code,
 * reference, barcode and designation. It returns the matched products together with the reference
 * lists, the company's warehouses and its customers. SaveAsync adds new reference entries, tracks
 * the batch's products, then books opening stock only for products this batch adds. Everything is
 * persisted by a single SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;
using SmartManagement.Infrastructure.Persistence;

namespace SmartManagement.Infrastructure.Repositories;

/// <summary>
/// Persistance de l'import de catalogue. Lecture groupée puis exécution atomique transactionnelle.
/// </summary>
public sealed class ProductImportRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope) : IProductImportRepository
{
    /// <summary>Listes de paramétrage alimentées par l'import.</summary>
    private static readonly string[] ReferenceTypes = ["ProductFamily", "Unit", "Packaging", "Vat"];

    public async Task<ProductImportSnapshot> LoadAsync(IReadOnlyCollection<string> keys, CancellationToken cancellationToken = default)
    {
        var companyId = companyScope.CurrentCompanyId;
        // Keys are trimmed and compared without case, so " ABC " and "abc" collapse into one
        // entry.
        var wanted = new HashSet<string>(keys.Select(key => key.Trim()), StringComparer.OrdinalIgnoreCase);

        // Only the identifier columns of the company's products are fetched, and the trim and
        // case-insensitive matching are done in memory against the set.
        var identifiers = await context.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.CompanyId == companyId).Select(p => new { p.Id, p.Code, p.Reference, p.BarCode, p.Designation })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var ids = identifiers.Where(p => wanted.Contains(p.Code.Trim())
                || (p.Reference is not null && wanted.Contains(p.Reference.Trim()))
                || (p.BarCode is not null && wanted.Contains(p.BarCode.Trim()))
                || wanted.Contains(p.Designation.Trim()))
            .Select(p => p.Id).ToList();

        // When nothing matches, the second query is skipped and the snapshot carries an empty
        // product list.
        var products = ids.Count == 0 ? []
            : (await context.Products.IgnoreQueryFilters().AsNoTracking().Where(p => ids.Contains(p.Id))
                .Include(p => p.Warehouses).Include(p => p.PriceTiers)
                .ToListAsync(cancellationToken).ConfigureAwait(false)).Select(EntityMappers.ToDomain).ToList();

        // Reference data is selected by the four types only; unlike the other queries, it has no
        // company condition.
        var existingReferenceData = await context.ReferenceDatas.IgnoreQueryFilters().AsNoTracking()
            .Where(r => ReferenceTypes.Contains(r.Type))
            .Select(r => new ReferenceDataItemDto(r.Id, r.Type, r.Code, r.Description, r.Rate))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var warehouses = (await context.Warehouses.IgnoreQueryFilters().AsNoTracking()
            .Where(w => w.CompanyId == companyId).ToListAsync(cancellationToken).ConfigureAwait(false)).Select(EntityMappers.ToDomain).ToList();
        var customers = await context.Thirds.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.CompanyId == companyId && c.Type == (int)ThirdType.Customer)
            .Select(c => new ProductImportCustomerDto(c.Id, c.Code, c.Name))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        return new ProductImportSnapshot(products, existingReferenceData, warehouses, customers);
    }

    public async Task SaveAsync(ProductImportBatch batch, CancellationToken cancellationToken = default)
    {
        var companyId = companyScope.CurrentCompanyId;
        // Non-relational providers get no transaction, so the single SaveChangesAsync is then the
        // only grouping.
        var transaction = context.Database.IsRelational() ? await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false) : null;
        try
        {
            foreach (var item in batch.NewReferenceData)
            {
                // This check queries saved rows, so a code saved by another session since
                // LoadAsync aborts the whole import before anything is written.
                if (await context.ReferenceDatas.AnyAsync(r => r.Type == item.Type && r.Code == item.Code, cancellationToken).ConfigureAwait(false))
                {
                    throw new DomainException($"Le code « {item.Code} » vient d'être ajouté au paramétrage par un autre utilisateur : relancez l'import.");
                }
                context.ReferenceDatas.Add(new ReferenceDataEntity { Id = item.Id, Type = item.Type, Code = item.Code, Description = item.Label, Rate = item.Rate });
            }

            foreach (var product in batch.Products)
            {
                // Products must be tracked before the opening-stock loop, which finds them through
                // the change tracker's Local view.
                await ProductPersistence.TrackAsync(context, product, cancellationToken).ConfigureAwait(false);
            }

            const string OpeningStockReason = "Stock initial (import des articles)";
            foreach (var stock in batch.OpeningStocks)
            {
                // Article créé par cet import et encore suivi.
                var product = context.Products.Local.FirstOrDefault(p => p.Id == stock.ProductId);
                // Rejects stock for products absent from the batch or already existing, since
                // those are not in the Added state.
                if (product is null || context.Entry(product).State != EntityState.Added)
                {
                    throw new DomainException("Le stock initial ne concerne que les articles créés par l'import.");
                }
                if (product.Warehouses.All(w => w.WarehouseId != stock.WarehouseId))
                    throw new DomainException($"L'entrepôt du stock initial n'est pas affecté à l'article {product.Code}.");
                // Quantity must be positive with at most four decimals: 2.5 passes, while 2.00005
                // fails because rounding to four places changes it.
                if (stock.Quantity <= 0 || decimal.Round(stock.Quantity, 4) != stock.Quantity)
                    throw new DomainException($"{product.Code} : le stock initial doit être positif (quatre décimales maximum).");

                // The cost is rounded half away from zero to four places, so 1.23455 becomes
                // 1.2346.
                var cost = Math.Round(stock.UnitCost, 4, MidpointRounding.AwayFromZero);
                // Each stock line starts from a new balance; the on-hand quantity and average cost
                // that Receive produces are copied onto the product.
                var balance = new InventoryBalance(companyId, product.Id, stock.WarehouseId);
                balance.Receive(stock.Quantity, cost);
                context.InventoryBalances.Add(balance.ToEntity());
                product.Stock = balance.OnHandQuantity;
                product.Cmup = balance.AverageCost;
                // The inbound movement uses the batch date and batch reference, so it can be
                // traced back to this import.
                var movement = new StockMovement(companyId, batch.Date, StockMovementType.In, product.Id, stock.WarehouseId,
                    stock.Quantity, cost, null, OpeningStockReason, null, batch.Reference);
                context.StockMovements.Add(movement.ToEntity());
            }

            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            if (transaction is not null)
            {
                // If an exception skipped the commit, disposing the uncommitted transaction rolls
                // back everything written.
                await transaction.DisposeAsync();
            }
        }
    }
}
