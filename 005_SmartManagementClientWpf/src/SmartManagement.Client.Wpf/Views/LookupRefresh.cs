using System;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>
/// À chaque ouverture d'une liste déroulante d'un écran de valeurs de référence (comme elles sont
/// tenues à jour pour tous les utilisateurs), recharge les valeurs depuis le serveur.
/// </summary>
public static class LookupRefresh
{
    /// <summary>
    /// Délai minimal entre deux rafraîchissements du même écran.
    /// </summary>
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Mémorise l'instant du dernier rafraîchissement de chaque écran ouvert.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> LastRefresh = new();

    /// <summary>
    /// Recharge les valeurs de l'écran qui possède cette liste lorsqu'on l'ouvre.
    /// </summary>
    /// <param name="sender">La liste déroulante qu'on vient d'ouvrir.</param>
    /// <param name="e">Arguments de l'événement, non utilisés.</param>
    public static void OnDropDownOpened(object? sender, EventArgs e)
    {
        // On rafraîchit l'écran auquel la liste appartient, où qu'elle soit placée.
        if (sender is not ComboBox { DataContext: IRefreshableLookups viewModel })
        {
            return;
        }

        // Reconsulter le serveur à l'ouverture d'une liste coûte un aller-retour, et la plupart des écrans comptent plusieurs listes.
        // On ne recharge donc l'écran qu'au plus une fois toutes les 3 secondes.
        var now = DateTime.UtcNow;
        if (LastRefresh.TryGetValue(viewModel, out var previous) && now - (DateTime)previous < MinimumInterval)
        {
            return;
        }

        LastRefresh.AddOrUpdate(viewModel, now);
        viewModel.RefreshLookupsAsync();
    }
}
