using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SmartManagement.Client.Wpf.Services.Notifications;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Suppression d'une sélection, identique sur tous les écrans.
/// </summary>
/// <remarks>
/// <para>
/// Chaque élément est supprimé à part : un élément refusé est compté à part, et
/// n'empêche pas les autres de partir.
/// </para>
/// </remarks>
public static class BulkDelete
{
    /// <summary>Le nombre de refus montré en clair : au-delà, l'écran déborde du cadre.</summary>
    private const int MaxRefusalsShown = 3;

    /// <summary>
    /// Supprime chaque élément de la sélection, le dit, et rend la main — avec les refus.
    /// <paramref name="noun"/> légende les éléments au singulier et au pluriel.
    /// </summary>
    /// <returns>
    /// <c>true</c> lorsque quelque chose a été supprimé : l'écran doit alors se recharger,
    /// parce que ses lignes et ses totaux ne vivent pas dans ce composant.
    /// </returns>
    public static async Task<bool> RunAsync<T>(
        IReadOnlyList<T> items,
        System.Func<T, string> label,
        System.Func<T, Task> delete,
        INotificationService notifications,
        string title,
        (string Singular, string Plural) noun)
    {
        // An empty selection returns before any dialog is shown.
        if (items.Count == 0) return false;

        // No is the default button, so only an explicit Yes deletes anything.
        if (MessageBox.Show(
                items.Count == 1
                    ? $"Supprimer définitivement {label(items[0])} ?"
                    : $"Supprimer définitivement les {items.Count} {noun.Plural} sélectionnés ?\n\n"
                      + "Ceux qui sont déjà utilisés seront refusés et conservés.",
                title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return false;

        var deleted = 0;
        var refusals = new List<string>();

        // Items are deleted one after another. Each failure is caught on its own and does not stop
        // the remaining items.
        foreach (var item in items)
        {
            try
            {
                await delete(item);
                deleted++;
            }
            catch (System.Exception exception)
            {
                // With a single item, the dialog has already named it, so only the message is
                // kept.
                refusals.Add(
                    items.Count == 1
                        ? exception.GetBaseException().Message
                        : $"{label(item)} : {exception.GetBaseException().Message}");
            }
        }

        if (deleted > 0)
            notifications.Success(
                deleted == 1 ? $"1 {noun.Singular} supprimé." : $"{deleted} {noun.Plural} supprimés.",
                title);

        if (refusals.Count > 0)
        {
            // For example, five refusals show three lines followed by "… et 2 autre(s).".
            var shown = string.Join("\n", refusals.Take(MaxRefusalsShown));
            if (refusals.Count > MaxRefusalsShown)
                shown += $"\n… et {refusals.Count - MaxRefusalsShown} autre(s).";

            notifications.Warning(
                items.Count == 1 ? shown : $"{refusals.Count} refusé(s) :\n{shown}",
                title,
                System.TimeSpan.FromSeconds(12));
        }

        // This is true even when some items were refused, as long as at least one was deleted.
        return deleted > 0;
    }
}
