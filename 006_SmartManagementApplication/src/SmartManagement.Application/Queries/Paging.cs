using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

// ---- Browse (documents / produits) : les listes présentent une page déjà calculée ----

/// <summary>
/// Les listes de documents et de produits sont paginées : le contrat porte une page
/// encadrée, jamais l'archive entière.
/// </summary>
public sealed record BrowseDocumentsQuery(
    PageRequest Page,
    ThirdType Side,
    DocumentType? Type = null,
    DocumentStatus? Status = null,
    Guid? ExerciceId = null);

public sealed class BrowseDocumentsQueryHandler(IBrowseRepository repository)
    : IHandler<BrowseDocumentsQuery, PagedResult<CommercialDocumentSummaryDto>>
{
    public Task<PagedResult<CommercialDocumentSummaryDto>> HandleAsync(
        BrowseDocumentsQuery query, CancellationToken cancellationToken = default) =>
        repository.GetDocumentsAsync(
            query.Page, query.Side, query.Type, query.Status, query.ExerciceId,
            cancellationToken);
}

/// <summary>
/// Liste paginée du catalogue articles, filtrée au besoin par <see cref="Status"/>.
/// </summary>
public sealed record BrowseProductsQuery(
    PageRequest Page,
    ProductStatus? Status = null);
