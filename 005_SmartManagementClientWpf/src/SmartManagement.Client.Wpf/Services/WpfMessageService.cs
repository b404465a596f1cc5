using System.Windows;

namespace SmartManagement.Client.Wpf.Services;

/// <summary>Boîtes de message de l'application.</summary>
public static class WpfMessageService
{
    private const string Caption = "SmartManagement";

    /// <summary>Question à trois réponses : Oui, Non ou Annuler.</summary>
    public static MessageBoxResult Confirm(string message, string caption)
        => MessageBox.Show(message, caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);

    public static void Warning(string message)
        => MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Warning);
}
