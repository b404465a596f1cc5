using System.Windows;
using System.Windows.Threading;

namespace Mitenia.Sdk.Licensing.Wpf;

/// <summary>
/// Point d'entrée du contrôle de licence côté WPF.
///
/// Effectue la vérification de licence au démarrage et, si nécessaire, affiche la fenêtre de
/// saisie. L'application ne doit démarrer que si ce contrôle rend la main avec une licence valide.
/// </summary>
public static class LicenseBootstrapper
{
    /// <summary>
    /// Vérifie la licence ; si elle est absente ou invalide, propose la fenêtre d'activation et
    /// recommence jusqu'à obtenir une licence active ou jusqu'à ce que l'utilisateur renonce.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> si l'application peut démarrer avec une licence active ;
    /// <see langword="false"/> si l'utilisateur a renoncé (application à fermer).
    /// </returns>
    public static async Task<bool> EnsureLicenseAsync(LicenseActivator activator, Window? owner = null)
    {
        StoredLicenseCheck check = await activator.CheckStoredAsync();

        switch (check.Outcome)
        {
            case StoredLicenseOutcome.ValidStill:
            case StoredLicenseOutcome.ValidRefreshed:
                return true;

            case StoredLicenseOutcome.InvalidOrRevoked:
                MessageBox.Show(check.Context.Message, "Licence", MessageBoxButton.OK, MessageBoxImage.Warning);
                break;

            case StoredLicenseOutcome.ServerUnavailableBlocked:
                Show(owner,
                    $"Le serveur de licence est indisponible et la licence locale ne permet pas le démarrage : {check.Context.Message}\n\nVeuillez réessayer lorsque le serveur sera accessible.",
                    "Licence", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;

            case StoredLicenseOutcome.Error:
                var retry = Show(owner,
                    $"Erreur lors de la vérification de la licence : {check.Error?.Message}\n\nVoulez-vous ressaisir vos informations ?",
                    "Licence", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (retry == MessageBoxResult.No)
                {
                    return false;
                }

                activator.Deactivate();
                break;
        }

        return await PromptUntilActiveAsync(activator, owner, check.Email, check.ActivationKey);
    }

    private static async Task<bool> PromptUntilActiveAsync(LicenseActivator activator, Window? owner, string? email, string? activationKey)
    {
        while (true)
        {
            var window = new LicenseActivationWindow(email, activationKey) { Owner = owner };
            if (window.ShowDialog() != true)
            {
                return false;
            }

            email = window.Email;
            activationKey = window.ActivationKey;

            try
            {
                LicenseContext context = await activator.ActivateAsync(email, activationKey);
                Show(owner, context.Message, "Activation licence", MessageBoxButton.OK,
                    context.IsActive ? MessageBoxImage.Information : MessageBoxImage.Warning);

                if (context.IsActive)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                var retry = Show(owner,
                    $"Erreur lors de l'activation : {ex.Message}\n\nVoulez-vous réessayer ?",
                    "Activation licence", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (retry != MessageBoxResult.Yes)
                {
                    return false;
                }
            }
        }
    }

    private static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
    {
        return owner is null
            ? MessageBox.Show(text, caption, buttons, image)
            : MessageBox.Show(owner, text, caption, buttons, image);
    }
}
