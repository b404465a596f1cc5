/*
 * Reads paged lists, searches and single items for products, thirds and documents from the server.
 * The paged calls share the query-string fragment built by Page, and the list calls go through the
 * HttpClient extension helpers. The single-item getters read the response themselves so that a 404
 * returns null instead of throwing. They reuse RemoteAccountService.Check for every other failure
 * status.
 */
using System.Net.Http;
using System.Net.Http.Json;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

internal sealed class RemoteBrowseService : IBrowseService
{
    private readonly HttpClient _httpClient;

    public RemoteBrowseService(HttpClient httpClient) { _httpClient = httpClient; }

    public Task<PagedResult<ProductDto>> GetProductsAsync(BrowseProductsQuery query, CancellationToken cancellationToken = default)
        => _httpClient.GetAsync<PagedResult<ProductDto>>($"api/products/page?{Page(query.Page)}&status={query.Status}", cancellationToken);

    public Task<PagedResult<ThirdDto>> GetThirdsAsync(BrowseThirdsQuery query, CancellationToken cancellationToken = default)
        => _httpClient.GetAsync<PagedResult<ThirdDto>>($"api/thirds/page?{Page(query.Page)}&type={query.Type}", cancellationToken);

    public Task<PagedResult<CommercialDocumentSummaryDto>> GetDocumentsAsync(BrowseDocumentsQuery query, CancellationToken cancellationToken = default)
        => _httpClient.GetAsync<PagedResult<CommercialDocumentSummaryDto>>(
            $"api/documents/page?{Page(query.Page)}&side={query.Side}&type={query.Type}&status={query.Status}&exerciceId={query.ExerciceId}", cancellationToken);

    /// <summary>
    /// Each entry in Ids becomes its own repeated parameter, so two ids produce
    /// &amp;ids=a&amp;ids=b. A null Ids list adds nothing to the query string.
    /// </summary>
    public async Task<IReadOnlyList<DocumentProductDto>> SearchProductsAsync(SearchProductsQuery query, CancellationToken cancellationToken = default)
        => await _httpClient.GetAsync<List<DocumentProductDto>>(
            $"api/products/search?search={Uri.EscapeDataString(query.Search ?? string.Empty)}&id={query.Id}&exactBarcode={query.ExactBarcode}&stockOnly={query.StockOnly}{string.Concat((query.Ids ?? []).Select(id => $"&ids={id}"))}", cancellationToken);

    public async Task<IReadOnlyList<DocumentThirdDto>> SearchThirdsAsync(SearchThirdsQuery query, CancellationToken cancellationToken = default)
        => await _httpClient.GetAsync<List<DocumentThirdDto>>(
            $"api/thirds/search?type={query.Type}&search={Uri.EscapeDataString(query.Search ?? string.Empty)}&id={query.Id}&rootOnly={query.RootOnly}&excludeId={query.ExcludeId}", cancellationToken);

    /// <summary>
    /// Page builds the paging fragment without a leading separator, so callers place it right after
    /// the question mark and append their filters with an ampersand. The free text and the sort
    /// column are escaped, and a null SortBy is sent as an empty value.
    /// </summary>
    private static string Page(PageRequest page)
        => $"pageNumber={page.Number}&pageSize={page.Size}&search={Uri.EscapeDataString(page.Text)}&sortBy={Uri.EscapeDataString(page.SortBy ?? string.Empty)}&descending={page.Descending}";

    public async Task<ThirdDto?> GetThirdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"api/thirds/{id}", cancellationToken);
        // Not-found is tested before Check, because Check would turn a 404 into an exception. A
        // missing third is therefore reported as null.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        await RemoteAccountService.Check(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ThirdDto>(cancellationToken);
    }

    public async Task<ProductDto?> GetProductAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"api/products/{id}", cancellationToken);
        // Same rule as for thirds: a 404 for a product returns null, and other failures throw
        // through Check.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        await RemoteAccountService.Check(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProductDto>(cancellationToken);
    }

    /// <summary>
    /// Asks for at most take results, six unless the caller passes another count. The search text
    /// is escaped before it goes into the query string.
    /// </summary>
    public async Task<IReadOnlyList<GlobalSearchResultDto>> SearchAsync(string text, int take = 6, CancellationToken cancellationToken = default)
        => await _httpClient.GetAsync<List<GlobalSearchResultDto>>(
            $"api/search?text={Uri.EscapeDataString(text)}&take={take}", cancellationToken);
}
