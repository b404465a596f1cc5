using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Ports;

/// <summary>
/// Port du menu déroulant de la recherche header: une requête textuelle indépendante
/// par domaine, chacune courte et limitée, pour rester fluide au fil des frappes.
/// </summary>
public interface IGlobalSearchRepository
{
    /// <summary>Produits actifs, désignation ou code à barres.</summary>
    Task<IReadOnlyList<GlobalSearchResultDto>> SearchProductsAsync(string text, int take, CancellationToken cancellationToken = default);

    /// <summary>Tiers actifs, par leur code ou leur nom.</summary>
    Task<IReadOnlyList<GlobalSearchResultDto>> SearchThirdsAsync(string text, int take, CancellationToken cancellationToken = default);

    /// <summary>Documents, numéro ou nom du tiers.</summary>
    Task<IReadOnlyList<GlobalSearchResultDto>> SearchDocumentsAsync(string text, int take, CancellationToken cancellationToken = default);
}
