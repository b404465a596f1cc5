/*
 * Runs a text search across documents, thirds and products for the current account. The handler
 * trims the text and bounds the result count per module. It then queries each module the session
 * account may read in the current company and concatenates the hits in that fixed order.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Messaging;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;

namespace SmartManagement.Application.Queries;

public sealed record GlobalSearchQuery(string? Text, int Take = 5) : IQuery<IReadOnlyList<GlobalSearchResultDto>>;

public sealed class GlobalSearchQueryHandler : IHandler<GlobalSearchQuery, IReadOnlyList<GlobalSearchResultDto>>
{
    private readonly IGlobalSearchRepository _search;
    private readonly SecuritySession _session;
    private readonly ICompanyScopeProvider _companyScope;

    public GlobalSearchQueryHandler(IGlobalSearchRepository search, SecuritySession session, ICompanyScopeProvider companyScope)
    {
        _search = search;
        _session = session;
        _companyScope = companyScope;
    }

    public async Task<IReadOnlyList<GlobalSearchResultDto>> HandleAsync(GlobalSearchQuery query,
        CancellationToken cancellationToken = default)
    {
        var text = query.Text?.Trim() ?? string.Empty;
        // Null, blank or one-character text, measured after trimming, returns an empty list
        // without calling the repository.
        if (text.Length < 2)
        {
            return Array.Empty<GlobalSearchResultDto>();
        }
        // Take is clamped per module: 50 becomes 20 and 0 becomes 1. Up to 60 results can
        // therefore come back in total.
        var take = Math.Clamp(query.Take, 1, 20);
        var results = new List<GlobalSearchResultDto>();
        if (CanRead(SecurityModule.Documents))
        {
            results.AddRange(await _search.SearchDocumentsAsync(text, take, cancellationToken));
        }
        if (CanRead(SecurityModule.Thirds))
        {
            results.AddRange(await _search.SearchThirdsAsync(text, take, cancellationToken));
        }
        if (CanRead(SecurityModule.Products))
        {
            results.AddRange(await _search.SearchProductsAsync(text, take, cancellationToken));
        }
        return results;
    }

    /// <summary>
    /// With no signed-in account the null-coalescing yields false, which denies every module.
    /// </summary>
    private bool CanRead(SecurityModule module) =>
        _session.Account?.Can(_companyScope.CurrentCompanyId, module, AccessRight.Read) ?? false;
}
