/*
 * Runs one update check through the update service and walks the user through the outcome with
 * message boxes. When not interactive, an unconfigured server, a failed check and an up-to-date
 * version stay silent, but an available version is still announced. A mandatory version is
 * announced and installed with no choice; an optional one is installed only on Yes. After the
 * download the installer is launched and the application shuts down.
 */
using System.Windows;
using Serilog;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Updates;

namespace SmartManagement.Client.Wpf.Coordinators;

/// <summary>
/// Recherche de mise à jour : au démarrage, en silence (seule une version plus récente est annoncée) ; depuis le
/// menu, chaque issue est dite. Accepter télécharge l'installateur, le lance et ferme l'application.
/// </summary>
public sealed class UpdateCoordinator(IUpdateService updates, IBusyService busy)
{
    private const string Caption = "Mise à jour";

    public async Task CheckAsync(bool interactive, Window? owner)
    {
        if (!updates.IsConfigured)
        {
            if (interactive) Show(owner, "Aucun serveur de mise à jour n'est configuré pour ce poste.", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        UpdateManifest? manifest;
        try
        {
            // Only the network call sits under the busy scope, so the indicator is gone before any
            // message box appears.
            using (busy.Begin("Recherche de mise à jour…"))
                manifest = await updates.CheckAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Recherche de mise à jour impossible");
            if (interactive) Show(owner, "La recherche de mise à jour a échoué : " + ex.GetBaseException().Message, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A null manifest is taken to mean the installed version is current.
        if (manifest is null)
        {
            // ToString(3) shows major, minor and build, e.g. 2.4.1 for version 2.4.1.0.
            if (interactive) Show(owner, $"Vous utilisez la dernière version ({updates.CurrentVersion.ToString(3)}).", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var text = $"La version {manifest.Version} est disponible (version installée : {updates.CurrentVersion.ToString(3)})."
                   + (string.IsNullOrWhiteSpace(manifest.Changelog) ? string.Empty : "\n\n" + manifest.Changelog.Trim());
        // A mandatory update gets only an OK button and installation follows; an optional one
        // returns here unless the answer is Yes.
        if (manifest.Mandatory)
            Show(owner, text + "\n\nCette mise à jour est obligatoire : elle va être installée.", MessageBoxButton.OK, MessageBoxImage.Information);
        else if (Show(owner, text + "\n\nL'installer maintenant ? L'application sera fermée.", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            string installer;
            using (busy.Begin("Téléchargement de la mise à jour…"))
                installer = await updates.DownloadAsync(manifest);
            updates.LaunchInstaller(installer);
            // Shutdown comes only after the installer was launched. A failed download or launch
            // leaves the application running and is reported even in silent mode, because the user
            // has already agreed to the install.
            System.Windows.Application.Current?.Shutdown();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Mise à jour {Version} impossible", manifest.Version);
            Show(owner, "La mise à jour n'a pas pu être installée : " + ex.GetBaseException().Message, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// With no owner the box is shown on its own; with one it is modal to that window.
    /// </summary>
    private static MessageBoxResult Show(Window? owner, string text, MessageBoxButton buttons, MessageBoxImage image) =>
        owner is null ? MessageBox.Show(text, Caption, buttons, image) : MessageBox.Show(owner, text, Caption, buttons, image);
}
