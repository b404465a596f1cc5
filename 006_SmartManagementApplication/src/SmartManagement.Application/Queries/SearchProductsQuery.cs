using SmartManagement.Application.Dto;
using SmartManagement.Application.Messaging;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>Recherche un article par libellé, code ou code-barres, pour un document commercial.</summary>
/// <param name="Search">Critère recherché (libellé, code ou code-barres).</param>
/// <param name="Id">Identifie un article précis depuis son opaque (prioritaire sur <paramref name="Search"/>).</param>
/// <param name="ExactBarcode">La lecture d'un code-barres fait foi, sans repli aux libellés.</param>
/// <param name="Ids">Identifie un lot d'articles, rendus comme s'ils avaient été trouvés un à un.</param>
/// <param name="StockOnly">Ne prend en compte que les articles gérés en stock.</param>
public sealed record SearchProductsQuery(string? Search = null, Guid? Id = null, bool ExactBarcode = false,
    IReadOnlyList<Guid>? Ids = null, bool StockOnly = false)
    : IQuery<IReadOnlyList<DocumentProductDto>>;

public sealed class SearchProductsQueryHandler : IHandler<SearchProductsQuery, IReadOnlyList<DocumentProductDto>>
{
    private readonly ICatalogSearchRepository _repository;
    public SearchProductsQueryHandler(ICatalogSearchRepository repository) => _repository = repository;

    public Task<IReadOnlyList<DocumentProductDto>> HandleAsync(SearchProductsQuery query,
        CancellationToken cancellationToken = default) =>
        _repository.SearchProductsAsync(query.Search, query.Id, query.ExactBarcode, cancellationToken, query.Ids, query.StockOnly);
}
