using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Ports;

public interface IBrowseRepository
{
    /// Produits, filtrables par état et paginés.
    Task<PagedResult<Product>> GetProductsAsync(PageRequest page, ProductStatus? status, CancellationToken cancellationToken = default);

    /// Tiers d'un type, paginés.
    Task<PagedResult<Third>> GetThirdsAsync(PageRequest page, ThirdType type, CancellationToken cancellationToken = default);

    /// Documents de vente (côté <see cref="ThirdType.Customer"/>) ou d'achat (côté <see cref="ThirdType.Supplier"/>),
    /// filtrables par type, état et exercice.
    Task<PagedResult<CommercialDocumentSummaryDto>> GetDocumentsAsync(PageRequest page, ThirdType side, DocumentType? type, DocumentStatus? status, Guid? exerciceId, CancellationToken cancellationToken = default);
}
