/*
 * Serves read-only catalogue queries for products, thirds, documents and global search. Every
 * public method goes through one generic HandleAsync and only picks the query and result types. Id
 * lookups and global search first wrap their arguments in a query object. HandleAsync opens a
 * fresh DI scope for each call, resolves the matching IHandler<TQuery, TResult> and awaits it
 * before disposing the scope. No session renewal is involved.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>
/// Catálogos de consulta: lectura pura de la base local, sin renovación de
/// sesión porque no mutan estado.
/// </summary>
internal sealed class LocalBrowseService(IServiceScopeFactory scopeFactory) : IBrowseService
{
    public Task<PagedResult<ProductDto>> GetProductsAsync(BrowseProductsQuery query, CancellationToken cancellationToken = default) =>
        HandleAsync<BrowseProductsQuery, PagedResult<ProductDto>>(query, cancellationToken);

    public Task<PagedResult<ThirdDto>> GetThirdsAsync(BrowseThirdsQuery query, CancellationToken cancellationToken = default) =>
        HandleAsync<BrowseThirdsQuery, PagedResult<ThirdDto>>(query, cancellationToken);

    public Task<PagedResult<CommercialDocumentSummaryDto>> GetDocumentsAsync(BrowseDocumentsQuery query, CancellationToken cancellationToken = default) =>
        HandleAsync<BrowseDocumentsQuery, PagedResult<CommercialDocumentSummaryDto>>(query, cancellationToken);

    public Task<IReadOnlyList<DocumentProductDto>> SearchProductsAsync(SearchProductsQuery query, CancellationToken cancellationToken = default) =>
        HandleAsync<SearchProductsQuery, IReadOnlyList<DocumentProductDto>>(query, cancellationToken);

    public Task<IReadOnlyList<DocumentThirdDto>> SearchThirdsAsync(SearchThirdsQuery query, CancellationToken cancellationToken = default) =>
        HandleAsync<SearchThirdsQuery, IReadOnlyList<DocumentThirdDto>>(query, cancellationToken);

    /// <summary>
    /// The id is forwarded unchanged in GetThirdByIdQuery. Any handling of an unknown id belongs to
    /// the handler.
    /// </summary>
    public Task<ThirdDto> GetThirdAsync(Guid id, CancellationToken cancellationToken = default) =>
        HandleAsync<GetThirdByIdQuery, ThirdDto>(new GetThirdByIdQuery(id), cancellationToken);

    public Task<ProductDto> GetProductAsync(Guid id, CancellationToken cancellationToken = default) =>
        HandleAsync<GetProductByIdQuery, ProductDto>(new GetProductByIdQuery(id), cancellationToken);

    /// <summary>
    /// take defaults to 6 and is passed unchanged inside GlobalSearchQuery together with the text.
    /// Any limit that applies is enforced by the handler.
    /// </summary>
    public Task<IReadOnlyList<GlobalSearchResultDto>> SearchAsync(string text, int take = 6, CancellationToken cancellationToken = default) =>
        HandleAsync<GlobalSearchQuery, IReadOnlyList<GlobalSearchResultDto>>(new GlobalSearchQuery(text, take), cancellationToken);

    /// <summary>
    /// GetRequiredService throws if no handler is registered for the exact TQuery and TResult pair.
    /// A new query therefore needs a handler registered with the same result type that its caller
    /// asks for here.
    /// </summary>
    private async Task<TResult> HandleAsync<TQuery, TResult>(TQuery query, CancellationToken cancellationToken)
        where TQuery : class
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<TQuery, TResult>>();
        return await handler.HandleAsync(query, cancellationToken);
    }
}
