// Stand-in for Mitenia.Sdk.Licensing.StoredLicenseOutcome (maker's licensing client, not available).
namespace Mitenia.Sdk.Licensing;

/// <summary>Résultat de la vérification de la licence enregistrée sur le poste.</summary>
public enum StoredLicenseOutcome
{
    /// <summary>Aucune licence enregistrée : la saisie est proposée.</summary>
    NotFound,
    ValidStill,
    ValidRefreshed,
    InvalidOrRevoked,
    ServerUnavailableBlocked,
    Error
}
