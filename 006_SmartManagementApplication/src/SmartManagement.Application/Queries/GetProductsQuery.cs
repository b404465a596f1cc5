using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Recupere la liste des produits.
/// </summary>
public sealed record GetProductsQuery;

/// <summary>
/// Gere <see cref="GetProductsQuery"/>.
/// </summary>
public sealed class GetProductsQueryHandler : IHandler<GetProductsQuery, IReadOnlyList<ProductDto>>
{
    private readonly IProductRepository _repository;

    /// <summary>
    /// Initialise le handler.
    /// </summary>
    /// <param name="repository">Repository produit.</param>
    public GetProductsQueryHandler(IProductRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Récupère les produits.
    /// </summary>
    /// <param name="query">Requête interne sans paramètre.</param>
    /// <param name="cancellationToken">Annulation.</param>
    /// <returns>Produits existants.</returns>
    public async Task<IReadOnlyList<ProductDto>> HandleAsync(GetProductsQuery query, CancellationToken cancellationToken = default)
    {
        var products = await _repository.ListAsync(cancellationToken);

        var items = new List<ProductDto>();
        items.AddRange(products.Select(static product => product.ToDto()));

        return items.AsReadOnly();
    }
}
