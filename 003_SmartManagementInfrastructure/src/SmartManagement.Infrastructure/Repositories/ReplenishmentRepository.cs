using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

/// <summary>
/// Read-side queries for the replenishment toolbox: candidate products and supplier lookups.
/// Plain LINQ-to-Entities, no stored procedures. Scoped per company.
/// </summary>
public sealed class ReplenishmentRepository : IReplenishmentRepository
{
    private static readonly int[] PurchaseTypes = new[] { 5, 6, 7 };

    private SmartManagementDbContext _context;

    private ICompanyScopeProvider _companyScope;

    public ReplenishmentRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ReplenishmentLineDto>> ListCandidatesAsync(CancellationToken cancellationToken = default)
    {
        var products = await _context.Products.AsNoTracking()
            .Where(product => product.CompanyId == _companyScope.CurrentCompanyId
                              && product.Create
                              && (product.StockControl == 0 || product.StockControl == 1))
            .Select(product => new
            {
                product.Id,
                product.Code,
                product.Designation,
                product.FamilyId,
                product.UnitId,
                product.Stock,
                product.MinimumStock,
                product.MaximumStock,
                product.PackagingQuantity,
                product.BuyingPrice
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var productIds = products.Select(product => product.Id).ToArray();

        // The supplier of the most recent purchase per product, by posting date, read from the itinerary.
        var lastPurchases = await (
            from item in _context.StockTransferItineraries.AsNoTracking()
            join transfer in _context.StockTransfers.AsNoTracking() on item.StockTransferId equals transfer.Id
            where transfer.CompanyId == _companyScope.CurrentCompanyId
                  && PurchaseTypes.Contains(transfer.Type)
                  && productIds.Contains(item.ProductId)
            select new { item.ProductId, transfer.ThirdId, transfer.Date })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var lastSupplier = lastPurchases
            .GroupBy(purchase => purchase.ProductId)
            .ToDictionary(group => group.Key, group => group.MaxBy(purchase => purchase.Date)!.ThirdId);

        // Display labels for families and units, resolved in one go for everything referenced above.
        var referenceIds = products.Select(product => product.FamilyId)
            .Concat(products.Select(product => product.UnitId))
            .OfType<Guid>()
            .Distinct()
            .ToArray();

        var labels = await _context.ReferenceData.AsNoTracking()
            .Where(item => referenceIds.Contains(item.Id))
            .ToDictionaryAsync(item => item.Id, item => item.Description ?? item.Code, cancellationToken).ConfigureAwait(false);

        string? Display(Guid? id) => id is null
            ? null
            : labels.TryGetValue(id.Value, out var label) ? label : null;

        return products.Select(product => new ReplenishmentLineDto(
            product.Id,
            product.Code,
            product.Designation,
            Display(product.FamilyId),
            Display(product.UnitId),
            product.Stock,
            product.MinimumStock,
            product.MaximumStock,
            product.PackagingQuantity,
            product.BuyingPrice,
            lastSupplier.TryGetValue(product.Id, out var supplierId) ? supplierId : (Guid?)null,
            SuggestedQuantity: 0m,
            ProfitRatio: 0m)).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LookupItemDto>> ListSuppliersAsync(CancellationToken cancellationToken = default) =>
        await _context.Thirds.AsNoTracking()
            .Where(third => third.CompanyId == _companyScope.CurrentCompanyId && third.Type == 2)
            .OrderBy(third => third.Name)
            .Select(third => new LookupItemDto(third.Id, third.Code + " — " + third.Name))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
}
