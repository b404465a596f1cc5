/*
 * Dialog for editing the SMTP settings held by an IMailService. The constructor fills the form
 * from the stored settings, falling back to the given sender defaults and to a provider preset
 * matched by host. Picking another preset later overwrites the host, port and security. Test and
 * Save both start with Read, which either returns a validated MailSettings or shows the error and
 * returns null. An empty password box is passed on as null.
 */
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services.Mail;
using Serilog;

namespace SmartManagement.Client.Wpf.Views.Mail;

/// <summary>Paramètres SMTP de l'utilisateur : fournisseur, serveur, authentification, test d'envoi.</summary>
public partial class MailSettingsWindow : Window
{
    private readonly IMailService _mail;
    /// <summary>
    /// True only while the constructor selects the initial preset. If that selection raises
    /// Provider_Changed, the handler refreshes the hint but leaves host, port and security to be
    /// loaded from the stored settings.
    /// </summary>
    private bool _applyingProvider;

    public MailSettingsWindow(IMailService mail, string? defaultSender, string? defaultSenderName)
    {
        InitializeComponent();
        _mail = mail;

        ProviderBox.ItemsSource = Providers;
        SecurityBox.ItemsSource = new[]
        {
            new OptionItem<MailSecurity>(MailSecurity.StartTls, "STARTTLS"),
            new OptionItem<MailSecurity>(MailSecurity.SslOnConnect, "SSL / TLS"),
            new OptionItem<MailSecurity>(MailSecurity.Auto, "Automatique"),
            new OptionItem<MailSecurity>(MailSecurity.None, "Aucune"),
        };

        var settings = mail.Settings;
        _applyingProvider = true;
        // Hosts are compared ignoring case, and presets without a host are skipped. A stored host
        // of SMTP.GMAIL.COM selects the Gmail entry, while an unknown host or missing settings
        // fall back to Providers[0].
        ProviderBox.SelectedItem = Providers.FirstOrDefault(p =>
            p.Host is not null && string.Equals(p.Host, settings?.Host, StringComparison.OrdinalIgnoreCase)) ?? Providers[0];
        _applyingProvider = false;

        // With no stored settings the host comes from the selected preset. For the fallback entry
        // that host is null, so the box ends up empty.
        HostBox.Text = settings?.Host ?? (ProviderBox.SelectedItem as Provider)?.Host ?? string.Empty;
        PortBox.Text = (settings?.Port ?? 587).ToString();
        SecurityBox.SelectedValue = settings?.Security ?? MailSecurity.StartTls;
        UserBox.Text = settings?.UserName ?? defaultSender ?? string.Empty;
        SenderBox.Text = settings?.SenderAddress ?? defaultSender ?? string.Empty;
        SenderNameBox.Text = settings?.SenderName ?? defaultSenderName ?? string.Empty;
        TestBox.Text = settings?.SenderAddress ?? defaultSender ?? string.Empty;
        // The password box opens empty, so this hint shows that a password is already stored and
        // will be kept if the box stays empty.
        PasswordHint.Visibility = mail.HasPassword ? Visibility.Visible : Visibility.Collapsed;
        ProviderHint.Text = (ProviderBox.SelectedItem as Provider)?.Hint;
    }

    // Préremplit le serveur / le port / la sécurité lorsqu'un fournisseur est choisi.
    private void Provider_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ProviderBox.SelectedItem is not Provider provider) return;
        ProviderHint.Text = provider.Hint;
        // The hint updates for every preset, but a preset without a host (the manual entry) leaves
        // whatever the user typed in place.
        if (_applyingProvider || provider.Host is null) return;
        HostBox.Text = provider.Host;
        PortBox.Text = provider.Port.ToString();
        SecurityBox.SelectedValue = provider.Security;
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        var settings = Read();
        if (settings is null) return;
        // Read does not check the test recipient, so it is validated here before anything is sent.
        if (!MailService.IsValidAddress(TestBox.Text.Trim()))
        {
            ShowStatus("Saisissez l'adresse qui doit recevoir le message de test.", error: true);
            return;
        }

        // The button stays disabled while the send is awaited, which blocks overlapping tests. The
        // finally block re-enables it on success and on failure alike.
        TestButton.IsEnabled = false;
        ShowStatus("Envoi du message de test…", error: false);
        try
        {
            await _mail.TestAsync(settings, PasswordOrNull(), TestBox.Text.Trim());
            ShowStatus($"Message de test envoyé à {TestBox.Text.Trim()} : vérifiez sa réception.", error: false, success: true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Test de messagerie échoué ({Host}:{Port})", settings.Host, settings.Port);
            // GetBaseException shows the innermost exception's message rather than the message of
            // any wrapper.
            ShowStatus("Échec : " + ex.GetBaseException().Message, error: true);
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var settings = Read();
        if (settings is null) return;
        try
        {
            // A null password tells the service to keep the stored one. DialogResult is set only
            // after Save returns, so a failure keeps the window open with the error shown.
            _mail.Save(settings, PasswordOrNull());
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowStatus("Les paramètres n'ont pas pu être enregistrés : " + ex.GetBaseException().Message, error: true);
        }
    }

    /// <summary>Valide le formulaire ; retourne <c>null</c> (et affiche l'erreur) si un champ est invalide.</summary>
    private MailSettings? Read()
    {
        var host = HostBox.Text.Trim();
        var sender = SenderBox.Text.Trim();
        // Checks run in the order host, port, sender, and only the first failure is shown. A port
        // of "abc", "0" or "70000" fails, while "465" passes.
        if (host.Length == 0) return Fail("Saisissez le serveur SMTP.");
        if (!int.TryParse(PortBox.Text.Trim(), out var port) || port is < 1 or > 65535)
            return Fail("Le port doit être un nombre entre 1 et 65535.");
        if (!MailService.IsValidAddress(sender)) return Fail("Saisissez une adresse d'expédition valide.");

        // With nothing selected, security falls back to the enum's default value. A blank user
        // name or sender name becomes null.
        return new MailSettings(host, port,
            SecurityBox.SelectedValue is MailSecurity security ? security : default(MailSecurity),
            NullIfEmpty(UserBox.Text), sender, NullIfEmpty(SenderNameBox.Text));
    }

    /// <summary>Mot de passe saisi, ou <c>null</c> s'il faut conserver le mot de passe enregistré.</summary>
    private string? PasswordOrNull() => PasswordBox.Password.Length == 0 ? null : PasswordBox.Password;

    /// <summary>
    /// Whitespace-only text becomes null, and other text is trimmed, so " bob " gives "bob".
    /// </summary>
    private static string? NullIfEmpty(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private void ShowStatus(string message, bool error, bool success = false)
    {
        StatusText.Text = message;
        // The error colour takes precedence over the success colour. With neither flag set, a
        // neutral colour marks progress messages.
        StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
            error ? System.Windows.Media.Color.FromRgb(220, 38, 38)
            : success ? System.Windows.Media.Color.FromRgb(4, 120, 87)
            : System.Windows.Media.Color.FromRgb(107, 114, 128));
        StatusText.Visibility = Visibility.Visible;
    }

    /// <summary>Fournisseurs connus : serveur SMTP, port et sécurité recommandés.</summary>
    private static readonly Provider[] Providers =
    {
        new("Autre serveur", null, 587, MailSecurity.StartTls, "Les paramètres SMTP sont donnés par votre hébergeur de messagerie."),
        new("Gmail / Google Workspace", "smtp.gmail.com", 587, MailSecurity.StartTls,
            "Avec la validation en deux étapes, utilisez un « mot de passe d'application » créé dans votre compte Google."),
        new("Outlook.com / Microsoft 365", "smtp.office365.com", 587, MailSecurity.StartTls,
            "L'envoi SMTP authentifié doit être autorisé sur la boîte (Microsoft 365 : administrateur)."),
        new("OVHcloud", "ssl0.ovh.net", 465, MailSecurity.SslOnConnect,
            "Identifiant = adresse e-mail complète."),
    };

    /// <summary>
    /// Returning null lets Read report an error and exit in a single statement.
    /// </summary>
    private MailSettings? Fail(string message)
    {
        ShowStatus(message, error: true);
        return null;
    }

    private sealed record Provider(string Name, string? Host, int Port, MailSecurity Security, string Hint);
}
