/*
 * Loads a product by id and maps it to a DTO only when it belongs to the company currently in
 * scope; otherwise null is returned.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Récupère la fiche complète d'un produit.
/// </summary>
public sealed record GetProductByIdQuery(Guid Id);

/// <summary>
/// Gère <see cref="GetProductByIdQuery"/>.
/// </summary>
public sealed class GetProductByIdQueryHandler : IHandler<GetProductByIdQuery, ProductDto?>
{
    private readonly IProductRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public GetProductByIdQueryHandler(IProductRepository repository, ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _companyScope = companyScope;
    }

    public async Task<ProductDto?> HandleAsync(GetProductByIdQuery query, CancellationToken cancellationToken = default)
    {
        var product = await _repository.GetByIdAsync(query.Id, cancellationToken);

        // A product owned by another company yields null just like a missing one, so callers
        // cannot tell the two cases apart.
        return product is not null && product.CompanyId == _companyScope.CurrentCompanyId
            ? product.ToDto()
            : null;
    }
}
