using System.Windows;

namespace SmartManagement.Client.Wpf.Views.Parameters;

/// <summary>Confirmations communes des pages de paramétrage.</summary>
internal static class ParameterDialogs
{
    /// <summary>
    /// Demande confirmation avant d'effacer un élément existant. Retourne <c>true</c>
    /// si l'utilisateur confirme.
    /// </summary>
    public static bool ConfirmDelete(DependencyObject owner, string name)
    {
        var window = Window.GetWindow(owner);
        return MessageBox.Show(window, $"Supprimer « {name} » ?" +
            "\n\nUn élément déjà utilisé (tiers, article, pièce…) ne peut pas être supprimé.",
            "Paramétrage", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            == MessageBoxResult.Yes;
    }
}
