using System.Windows;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Demande d'un texte court (un libellé, un nom) à l'utilisateur.</summary>
public partial class TextPromptWindow : Window
{
    private TextPromptWindow(string title, string prompt)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        Loaded += (_, _) => InputBox.Focus();
    }

    /// <summary>Le texte saisi, sans espaces de bord ; <c>null</c> si l'utilisateur annule ou ne saisit rien.</summary>
    public static string? Ask(string title, string prompt)
    {
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        var window = new TextPromptWindow(title, prompt) { Owner = owner };
        if (window.ShowDialog() != true)
            return null;

        var text = window.InputBox.Text.Trim();
        return text.Length == 0 ? null : text;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
