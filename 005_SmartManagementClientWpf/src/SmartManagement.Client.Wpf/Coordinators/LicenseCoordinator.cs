using Mitenia.Sdk.Licensing;

namespace SmartManagement.Client.Wpf.Coordinators;

/// <summary>
/// Licence du poste pour la fenêtre de licence : état enregistré, activation d'une clé et retrait. Les modules
/// d'une nouvelle licence s'appliquent à la prochaine ouverture de session.
/// </summary>
public sealed class LicenseCoordinator(LicenseActivator activator)
{
    /// <summary>Fait vérifier la licence enregistrée sur le poste.</summary>
    public Task<StoredLicenseCheck> CheckAsync() => activator.CheckStoredAsync();

    /// <summary>Active la licence du courriel et de la clé ; le contexte rendu dit si elle est active.</summary>
    public Task<LicenseContext> ActivateAsync(string email, string activationKey) => activator.ActivateAsync(email, activationKey);

    /// <summary>Retire la licence du poste.</summary>
    public void Deactivate() => activator.Deactivate();
}
