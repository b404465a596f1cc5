/*
 * Read-only EF Core queries that supply lookup lists and the third and product pickers used by
 * documents. Every query uses AsNoTracking, so returned rows are not change-tracked. Thirds,
 * products and payment terms are limited to companyScope.CurrentCompanyId, while reference data
 * such as VAT rates is read without a company filter. The two product methods load price tiers
 * with Include and then map in memory, so each DTO carries its tiers as an array.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;
using SmartManagement.Infrastructure.Models;
using SmartManagement.Infrastructure.Persistence;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class LookupRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope) : ILookupRepository, ICatalogSearchRepository
{
    /// <summary>
    /// The label falls back to Code when Description is null, and sorting uses the same fallback,
    /// so the list order matches the text shown.
    /// </summary>
    public async Task<IReadOnlyList<LookupItemDto>> ListReferenceDataAsync(string type, CancellationToken cancellationToken = default)
        => await context.ReferenceDatas.AsNoTracking()
            .Where(x => x.Type == type)
            .OrderBy(x => x.Description ?? x.Code)
            .Select(x => new LookupItemDto(x.Id, x.Description ?? x.Code))
            .ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<LookupItemDto>> ListUsersAsync(CancellationToken cancellationToken = default)
    {
        return await context.Users.AsNoTracking()
            .Where(x => x.IsActive && x.IsSalesperson && (x.IsAdmin || x.Access.Any(a => a.CompanyId == companyScope.CurrentCompanyId)))
            .OrderBy(x => x.FullName ?? x.UserName)
            .ThenBy(x => x.UserName)
            .Select(x => new LookupItemDto(x.Id, x.FullName ?? x.UserName))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Only Root-category thirds of the given type are returned, each labelled "Code — Name", for
    /// example "C001 — North Depot".
    /// </summary>
    public async Task<IReadOnlyList<LookupItemDto>> ListRootThirdsAsync(ThirdType type, CancellationToken cancellationToken = default)
        => await context.Thirds.AsNoTracking()
            .Where(x => x.CompanyId == companyScope.CurrentCompanyId && x.Type == (int)type && x.Category == (int)ThirdCategory.Root)
            .OrderBy(x => x.Name)
            .Select(x => new LookupItemDto(x.Id, x.Code + " — " + x.Name))
            .ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<LookupItemDto>> ListThirdsAsync(ThirdType type, CancellationToken cancellationToken = default)
        => await context.Thirds.AsNoTracking()
            .Where(x => x.CompanyId == companyScope.CurrentCompanyId && x.Type == (int)type)
            .OrderBy(x => x.Name)
            .Select(x => new LookupItemDto(x.Id, x.Code + " — " + x.Name))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Highest rate first; a row with a null Rate is reported as 0.
    /// </summary>
    public async Task<IReadOnlyList<VatRateDto>> ListVatRatesAsync(CancellationToken cancellationToken = default)
        => await context.ReferenceDatas.AsNoTracking()
            .Where(x => x.Type == "Vat")
            .OrderByDescending(x => x.Rate)
            .Select(x => new VatRateDto(x.Id, x.Description ?? x.Code, x.Rate ?? 0))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Every filter is combined with AND. The results are capped at 30 and ordered by Name, then
    /// Id, so thirds with the same name keep a stable order between calls.
    /// </summary>
    public async Task<IReadOnlyList<DocumentThirdDto>> SearchThirdsAsync(ThirdType type, string? search, Guid? id = null, CancellationToken cancellationToken = default, bool rootOnly = false, Guid? excludeId = null)
    {
        IQueryable<Models.ThirdEntity> query = context.Thirds.AsNoTracking().Where(third => third.CompanyId == companyScope.CurrentCompanyId && third.Type == (int)type);

        if (rootOnly)
            query = query.Where(third => third.Category == (int)ThirdCategory.Root);

        if (excludeId.HasValue)
            query = query.Where(third => third.Id != excludeId.Value);

        // A lookup by id ignores IsActive and the search text, so an inactive third that is
        // already linked can still be resolved.
        if (id.HasValue)
            query = query.Where(third => third.Id == id.Value);
        else
        {
            query = query.Where(third => third.IsActive);
            // Each word adds its own Where, so every word must appear in Code or Name. A search of
            // "north dep" matches "North Depot" but not "North Yard".
            foreach (string word in SearchWords.Split(search?.Trim() ?? string.Empty))
                query = query.Where(third => third.Code.Contains(word) || third.Name.Contains(word));
        }

        return await query.OrderBy(third => third.Name).ThenBy(third => third.Id).Take(30)
            .Select(third => new DocumentThirdDto(third.Id, third.Code, third.Name, third.FamilyId, third.CommercialId, third.DiscountRate, third.PaymentTermId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<DocumentProductDto>> SearchProductsAsync(string? search, Guid? id = null, bool exactBarcode = false, CancellationToken cancellationToken = default, IReadOnlyList<Guid>? ids = null, bool stockOnly = false)
    {
        // The words are not built when matching by barcode or by an explicit id list, because the
        // text filter is never applied in those cases.
        IReadOnlyList<string> words = (exactBarcode || ids is { Count: > 0 }) ? [] : SearchWords.Split(search?.Trim() ?? string.Empty);
        IQueryable<ProductEntity> query = context.Products.AsNoTracking().Include(x => x.PriceTiers).Where(x => x.CompanyId == companyScope.CurrentCompanyId && x.Status != (int)ProductStatus.Archived);
        // A non-empty ids list takes precedence over stockOnly, which applies only when no list is
        // given.
        if (ids is { Count: > 0 })
            query = query.Where(x => ids.Contains(x.Id));
        else if (stockOnly)
            query = query.Where(x => x.HasStockManagement && x.Stock > 0);
        // id beats exactBarcode. The barcode is compared with the untrimmed search value.
        if (id.HasValue) query = query.Where(x => x.Id == id);
        else if (exactBarcode) query = query.Where(x => x.BarCode == search);
        else if (ids is not { Count: > 0 })
        {
            // The free-text path keeps only Active products, while the id, barcode and ids paths
            // accept any status except Archived.
            query = query.Where(x => x.Status == (int)ProductStatus.Active);
            foreach (string word in words) query = query.Where(x => x.Code.Contains(word) || x.Reference.Contains(word) || x.Designation.Contains(word));
        }
        // Unlike the third search, no row cap is applied here.
        List<ProductEntity> products = await query.OrderBy(x => x.Designation).ToListAsync(cancellationToken).ConfigureAwait(false);
        List<DocumentProductDto> items = [];
        // The price tiers are mapped from the included collection in memory, after ToListAsync.
        items.AddRange(products.Select(x => new DocumentProductDto(x.Id, x.Code, x.Reference, x.Designation, x.BarCode, x.UnitId, x.VatId, x.WithoutTaxPrice, x.BuyingPrice, x.HasStockManagement, x.Stock, x.PriceTiers.Select(t => new ProductPriceTier(t.Id, t.CustomerFamilyId, t.MinimumQuantity, t.WithoutTaxPrice)).ToArray(), x.FamilyId)));
        return items;
    }

    public async Task<IReadOnlyList<LookupItemDto>> ListPaymentTermsAsync(CancellationToken cancellationToken = default)
        => await context.PaymentTerms.AsNoTracking().Where(x => x.CompanyId == companyScope.CurrentCompanyId).OrderBy(x => x.Days)
            .Select(x => new LookupItemDto(x.Id, x.Name))
            .ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<DocumentThirdDto>> ListDocumentThirdsAsync(ThirdType type, CancellationToken cancellationToken = default)
        => await context.Thirds.AsNoTracking()
            .Where(third => third.CompanyId == companyScope.CurrentCompanyId && third.Type == (int)type && third.IsActive)
            .OrderBy(third => third.Name)
            .Select(third => new DocumentThirdDto(third.Id, third.Code, third.Name, third.FamilyId, third.CommercialId, third.DiscountRate, third.PaymentTermId))
            .ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<DocumentProductDto>> ListDocumentProductsAsync(CancellationToken cancellationToken = default)
    {
        List<ProductEntity> products = await context.Products.AsNoTracking()
            .Include(x => x.PriceTiers)
            .Where(x => x.CompanyId == companyScope.CurrentCompanyId && x.Status != (int)ProductStatus.Archived)
            .OrderBy(x => x.Designation)
            .ToListAsync(cancellationToken);
        List<DocumentProductDto> items = [];
        items.AddRange(products.Select(product => new DocumentProductDto(product.Id, product.Code, product.Reference, product.Designation, product.BarCode, product.UnitId, product.VatId, product.WithoutTaxPrice, product.BuyingPrice, product.HasStockManagement, product.Stock,
            product.PriceTiers.Select(tier => new ProductPriceTier(tier.Id, tier.CustomerFamilyId, tier.MinimumQuantity, tier.WithoutTaxPrice)).ToArray(), product.FamilyId)));
        return items;
    }

    public async Task<IReadOnlyList<RatedLookupItemDto>> ListRatedReferenceDataAsync(string type, CancellationToken cancellationToken = default)
        => await context.ReferenceDatas.AsNoTracking()
            .Where(x => x.Type == type)
            .OrderBy(x => x.Description ?? x.Code)
            .Select(x => new RatedLookupItemDto(x.Id, x.Description ?? x.Code, x.Rate))
            .ToListAsync(cancellationToken);

    public async Task<decimal?> GetVatRateAsync(Guid vatId, CancellationToken cancellationToken = default)
        => await context.ReferenceDatas.AsNoTracking()
            .Where(x => x.Id == vatId && x.Type == "Vat")
            .Select(x => (decimal?)(x.Rate ?? 0))
            .FirstOrDefaultAsync(cancellationToken);
}
