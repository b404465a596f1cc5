/*
 * Builds the replenishment candidate list for the current company by reading the stock-managed
 * products, then the supplier of each product's latest purchase, then the family and unit labels,
 * and joining them in memory into DTOs. It also lists the company's suppliers, sorted by name, as
 * code and name lookup items. The queries run one after another because each later query filters
 * on ids taken from earlier results.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

/// <summary>
/// Read-side queries for the replenishment toolbox: candidate products and supplier lookups.
/// Plain LINQ-to-Entities, no stored procedures. Scoped per company.
/// </summary>
public sealed class ReplenishmentRepository : IReplenishmentRepository
{
    /// <summary>
    /// Document types that count as purchases, cast to int because the purchase query compares them
    /// with document.DocumentType through Contains.
    /// </summary>
    private static readonly int[] PurchaseTypes = new[] { (int)DocumentType.SupplierOrder, (int)DocumentType.GoodReceipt, (int)DocumentType.SupplierInvoice };

    private SmartManagementDbContext _context;

    private ICompanyScopeProvider _companyScope;

    /// <summary>
    /// The company id is read from the scope provider inside each query, not stored when the object
    /// is built.
    /// </summary>
    public ReplenishmentRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ReplenishmentLineDto>> ListCandidatesAsync(CancellationToken cancellationToken = default)
    {
        // Keeps only the current company's products that have stock management enabled. Only the
        // fields the DTO needs are selected.
        var products = await _context.Products.AsNoTracking()
            .Where(product => product.CompanyId == _companyScope.CurrentCompanyId
                              && product.HasStockManagement)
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

        // These ids limit the purchase query, so an empty product list yields no purchase lines.
        var productIds = products.Select(product => product.Id).ToArray();

        // The supplier of the most recent purchase per product, by document date, read from the purchase lines.
        var lastPurchases = await (
            from line in _context.CommercialDocumentLines.AsNoTracking()
            join document in _context.CommercialDocuments.AsNoTracking() on line.DocumentId equals document.Id
            where document.CompanyId == _companyScope.CurrentCompanyId
                  && PurchaseTypes.Contains(document.DocumentType)
                  && productIds.Contains(line.ProductId)
            select new { line.ProductId, document.ThirdId, document.Date })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Keeps the supplier of the latest-dated purchase line for each product. For example, a
        // line dated 1 March from supplier A and one dated 5 March from supplier B give B. On
        // equal dates MaxBy keeps the first line it meets, so the result depends on the order the
        // rows were returned.
        var lastSupplier = lastPurchases
            .GroupBy(purchase => purchase.ProductId)
            .ToDictionary(group => group.Key, group => group.MaxBy(purchase => purchase.Date)!.ThirdId);

        // Display labels for families and units, resolved in one go for everything referenced above.
        var referenceIds = products.Select(product => product.FamilyId)
            .Concat(products.Select(product => product.UnitId))
            .OfType<Guid>()
            .Distinct()
            .ToArray();

        // Each label is the Description, or the Code when the Description is null.
        var labels = await _context.ReferenceDatas.AsNoTracking()
            .Where(item => referenceIds.Contains(item.Id))
            .ToDictionaryAsync(item => item.Id, item => item.Description ?? item.Code, cancellationToken).ConfigureAwait(false);

        // Returns null both for a null id and for an id with no matching reference row.
        string? Display(Guid? id) => id is null
            ? null
            : labels.TryGetValue(id.Value, out var label) ? label : null;

        // Missing labels become empty strings and a null MinimumStock becomes 0. Products with no
        // purchase history get a null supplier, and SuggestedQuantity is always 0 here.
        return products.Select(product => new ReplenishmentLineDto(
            product.Id,
            product.Code,
            product.Designation,
            Display(product.FamilyId) ?? string.Empty,
            Display(product.UnitId) ?? string.Empty,
            product.Stock,
            product.MinimumStock ?? 0m,
            product.MaximumStock,
            product.PackagingQuantity,
            product.BuyingPrice,
            lastSupplier.TryGetValue(product.Id, out var supplierId) ? supplierId : null,
            SuggestedQuantity: 0m)).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LookupItemDto>> ListSuppliersAsync(CancellationToken cancellationToken = default) =>
        await _context.Thirds.AsNoTracking()
            .Where(third => third.CompanyId == _companyScope.CurrentCompanyId && third.Type == (int)ThirdType.Supplier)
            .OrderBy(third => third.Name)
            .Select(third => new LookupItemDto(third.Id, third.Code + " — " + third.Name))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
}
