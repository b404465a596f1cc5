/*
 * Catalog lookup port that returns product and third rows shaped for assisted document entry
 * fields.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Ports;

/// <summary>Recherche catalogue autonome pour les champs de saisie assistés par Enter.</summary>
public interface ICatalogSearchRepository
{
    /// <summary>
    /// Every filter after search is optional, but cancellationToken comes before ids and stockOnly,
    /// so a caller setting those must name them or pass a token.
    /// </summary>
    Task<IReadOnlyList<DocumentProductDto>> SearchProductsAsync(string? search, Guid? id = null, bool exactBarcode = false, CancellationToken cancellationToken = default, IReadOnlyList<Guid>? ids = null, bool stockOnly = false);
    Task<IReadOnlyList<DocumentThirdDto>> SearchThirdsAsync(ThirdType type, string? search, Guid? id = null, CancellationToken cancellationToken = default, bool rootOnly = false, Guid? excludeId = null);
}
