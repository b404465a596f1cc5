using SmartManagement.Application.Dto;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Ports;

/// <summary>Référentiels COMPANY_DATA, utilisateurs et tiers disponibles comme liste choisie.</summary>
public interface ILookupRepository
{
    Task<IReadOnlyList<LookupItemDto>> ListReferenceDataAsync(string type, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LookupItemDto>> ListUsersAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LookupItemDto>> ListRootThirdsAsync(ThirdType type, CancellationToken cancellationToken = default);

    /// <summary>Tiers d'un type.</summary>
    Task<IReadOnlyList<LookupItemDto>> ListThirdsAsync(ThirdType type, CancellationToken cancellationToken = default);

    /// <summary>Codes de TVA du référentiel avec leur taux.</summary>
    Task<IReadOnlyList<VatRateDto>> ListVatRatesAsync(CancellationToken cancellationToken = default);

    /// <summary>Tiers d'un type pour un champ de saisie de document, avec le taux commercial
    /// choisi sur leur fiche.</summary>
    Task<IReadOnlyList<DocumentThirdDto>> ListDocumentThirdsAsync(ThirdType type, CancellationToken cancellationToken = default);

    /// <summary>Articles vendables ou achetables pour un champ de saisie de document, avec leur
    /// prix, leur TVA et les états d'entrepôt ouverts.</summary>
    Task<IReadOnlyList<DocumentProductDto>> ListDocumentProductsAsync(CancellationToken cancellationToken = default);

    /// <summary>Conditions de paiement disponibles.</summary>
    Task<IReadOnlyList<LookupItemDto>> ListPaymentTermsAsync(CancellationToken cancellationToken = default);

    /// <summary>Entrées du référentiel d'un type portant un taux de TVA (commission, transport).</summary>
    Task<IReadOnlyList<RatedLookupItemDto>> ListRatedReferenceDataAsync(string type, CancellationToken cancellationToken = default);

    /// <summary>Taux courant d'un code de TVA, <c>null</c> s'il est inconnu.</summary>
    Task<decimal?> GetVatRateAsync(Guid vatId, CancellationToken cancellationToken = default);
}
