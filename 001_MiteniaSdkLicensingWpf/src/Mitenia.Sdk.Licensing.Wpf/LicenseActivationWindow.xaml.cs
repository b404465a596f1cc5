using System.Windows;

namespace Mitenia.Sdk.Licensing.Wpf;

/// <summary>
/// Fenêtre modale affichée au démarrage de l'application lorsqu'aucune licence valide n'est trouvée.
/// L'utilisateur saisit son adresse de courriel et sa clé d'activation, qui sont ensuite validées
/// auprès du serveur de licence.
/// </summary>
public partial class LicenseActivationWindow : Window
{
    /// <summary>Adresse de courriel saisie par l'utilisateur.</summary>
    public string Email { get; private set; } = string.Empty;

    /// <summary>Clé d'activation saisie par l'utilisateur.</summary>
    public string ActivationKey { get; private set; } = string.Empty;

    /// <summary>Initialise la fenêtre, éventuellement avec des valeurs déjà connues à préremplir.</summary>
    public LicenseActivationWindow(string? email = null, string? activationKey = null)
    {
        InitializeComponent();
        EmailTextBox.Text = email ?? string.Empty;
        ActivationKeyTextBox.Text = activationKey ?? string.Empty;
    }

    private void OnValidateClick(object sender, RoutedEventArgs e)
    {
        Email = EmailTextBox.Text.Trim();
        ActivationKey = ActivationKeyTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(ActivationKey))
        {
            MessageBox.Show(this, "L'adresse de courriel et la clé d'activation sont obligatoires.", "Licence", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
