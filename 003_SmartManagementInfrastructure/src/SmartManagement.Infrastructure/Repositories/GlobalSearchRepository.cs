/*
 * Runs the global search over products, third parties and commercial documents for the current
 * company, each method returning at most take rows shaped as GlobalSearchResultDto with a title
 * and a " · "-joined subtitle. Products and thirds split the text into words and add one filter
 * per word, so a row must match every word, while documents match the whole text against number or
 * reference. Each query filters on companyScope.CurrentCompanyId, ranks rows whose code or number
 * starts with the full text first, applies Take in the database, then builds the subtitles in
 * memory.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure.Persistence;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class GlobalSearchRepository : IGlobalSearchRepository
{
    /// <summary>
    /// Shared fr-FR culture for all amount, stock and date formatting, so 1234.5 under "N2" shows
    /// two decimals with a comma as decimal separator.
    /// </summary>
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");
    private readonly SmartManagementDbContext context;
    private readonly ICompanyScopeProvider companyScope;

    public GlobalSearchRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        this.context = context;
        this.companyScope = companyScope;
    }

    public async Task<IReadOnlyList<GlobalSearchResultDto>> SearchProductsAsync(string text, int take, CancellationToken cancellationToken = default)
    {
        // Archived products never appear, and like every method here the query is limited to the
        // current company.
        var query = context.Products.AsNoTracking().Where(product => product.CompanyId == companyScope.CurrentCompanyId && product.Status != (int)ProductStatus.Archived);
        // Each word adds another Where, so "vis 8" keeps only products matching both "vis" and
        // "8"; if no words come back, only the company and status filters remain.
        foreach (var word in SearchWords.Split(text))
            query = query.Where(product => product.Code.Contains(word) || product.Designation.Contains(word) || (product.Reference != null && product.Reference.Contains(word)) || (product.BarCode != null && product.BarCode == word));
        var rows = await query
            .OrderBy(product => product.Code.StartsWith(text) ? 0 : 1)
            .ThenBy(product => product.Designation)
            .Take(take)
            .Select(product => new { product.Id, product.Code, product.Designation, product.Reference, product.WithoutTaxPrice, product.HasStockManagement, product.Stock })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(row => new GlobalSearchResultDto(
            GlobalSearchKind.Product,
            row.Id,
            row.Designation,
            string.Join(" · ", new[] { row.Code, row.Reference, row.WithoutTaxPrice.ToString("N2", French) + " HT", row.HasStockManagement ? "stock " + row.Stock.ToString("0.##", French) : null }.Where(part => !string.IsNullOrEmpty(part))))).ToList();
    }

    public async Task<IReadOnlyList<GlobalSearchResultDto>> SearchThirdsAsync(string text, int take, CancellationToken cancellationToken = default)
    {
        var query = context.Thirds.AsNoTracking().Where(third => third.CompanyId == companyScope.CurrentCompanyId);
        foreach (var word in SearchWords.Split(text))
            query = query.Where(third => third.Code.Contains(word) || third.Name.Contains(word) || (third.Ice != null && third.Ice.Contains(word)) || (third.Phone != null && third.Phone.Contains(word)) || (third.Mobile != null && third.Mobile.Contains(word)));
        var rows = await query
            .OrderBy(third => third.Code.StartsWith(text) ? 0 : 1)
            .ThenBy(third => third.Name)
            .Take(take)
            .Select(third => new { third.Id, third.Code, third.Name, third.Type, third.Ice, third.Phone })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(row =>
        {
            // Any type other than Customer is labelled "Fournisseur" in the subtitle.
            var type = (ThirdType)row.Type;
            return new GlobalSearchResultDto(
                GlobalSearchKind.Third,
                row.Id,
                row.Name,
                string.Join(" · ", new[] { type == ThirdType.Customer ? "Client" : "Fournisseur", row.Code, row.Ice, row.Phone }.Where(part => !string.IsNullOrEmpty(part))),
                ThirdType: type);
        }).ToList();
    }

    public async Task<IReadOnlyList<GlobalSearchResultDto>> SearchDocumentsAsync(string text, int take, CancellationToken cancellationToken = default)
    {
        // The inner join drops documents whose ThirdId has no matching third, and the text is
        // matched whole rather than split into words.
        var query = from document in context.CommercialDocuments.AsNoTracking()
                    join third in context.Thirds.AsNoTracking() on document.ThirdId equals third.Id
                    where document.CompanyId == companyScope.CurrentCompanyId && (document.Number.Contains(text) || (document.Reference != null && document.Reference.Contains(text)))
                    orderby document.Number.StartsWith(text) ? 0 : 1, document.Date descending, document.Number descending
                    select new { document.Id, document.DocumentType, document.Number, document.Date, ThirdName = third.Name, document.TotalAmount };
        var rows = await query.Take(take).ToListAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<GlobalSearchResultDto>();
        result.AddRange(rows.Select(row => new GlobalSearchResultDto(
            GlobalSearchKind.Document,
            row.Id,
            row.Number,
            $"{row.Date.ToString("dd/MM/yyyy", French)} · {row.ThirdName} · {row.TotalAmount.ToString("N2", French)} TTC",
            DocumentType: (DocumentType)row.DocumentType)));
        return result;
    }
}
