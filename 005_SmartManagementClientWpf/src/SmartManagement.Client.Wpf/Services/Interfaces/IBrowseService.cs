using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Read-only catalogues: paged lists, pickers and the global search.</summary>
public interface IBrowseService
{
    Task<PagedResult<ProductDto>> GetProductsAsync(BrowseProductsQuery query, CancellationToken cancellationToken = default);

    Task<PagedResult<ThirdDto>> GetThirdsAsync(BrowseThirdsQuery query, CancellationToken cancellationToken = default);

    Task<PagedResult<CommercialDocumentSummaryDto>> GetDocumentsAsync(BrowseDocumentsQuery query, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DocumentProductDto>> SearchProductsAsync(SearchProductsQuery query, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DocumentThirdDto>> SearchThirdsAsync(SearchThirdsQuery query, CancellationToken cancellationToken = default);

    /// <summary>A third-party by id; null when it no longer exists.</summary>
    Task<ThirdDto?> GetThirdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>A product by id; null when it no longer exists.</summary>
    Task<ProductDto?> GetProductAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GlobalSearchResultDto>> SearchAsync(string text, int take = 6, CancellationToken cancellationToken = default);
}
