// Stand-in for Mitenia.Sdk.Licensing.StoredLicenseCheck (maker's licensing client, not available).
namespace Mitenia.Sdk.Licensing;

/// <summary>Vérification de la licence enregistrée : résultat, contexte, erreur éventuelle et valeurs à préremplir.</summary>
public sealed record StoredLicenseCheck(
    StoredLicenseOutcome Outcome,
    LicenseContext Context,
    Exception? Error = null,
    string? Email = null,
    string? ActivationKey = null);
