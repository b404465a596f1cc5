using MailKit;
using MailKit.Net.Smtp;
using MimeKit;
using Serilog;

namespace SmartManagement.Client.Wpf.Services.Mail;

/// <summary>
/// Messagerie sortante du poste : envoie les avis (factures, acomptes, bons de livraison) en e-mail,
/// avec le PDF généré en pièce jointe, via un serveur SMTP configuré dans les paramètres.
/// </summary>
internal sealed class MailService : IMailService
{
    /// <summary>Un envoi (ou un test de connexion) qui ne répond pas lâche le bouton plutôt que de tourner sans fin.</summary>
    private const int TimeoutMilliseconds = 60_000;

    private string? _password;

    public MailService()
    {
        var (settings, password) = MailSettingsStore.Load();
        Settings = settings;
        _password = password;
    }

    public MailSettings? Settings { get; private set; }

    public bool HasPassword => !string.IsNullOrEmpty(_password);

    public void Save(MailSettings settings, string? password)
    {
        if (password is not null)
            _password = password.Length == 0 ? null : password;
        MailSettingsStore.Save(settings, _password);
        Settings = settings;
    }

    public Task SendAsync(OutgoingMail mail, CancellationToken cancellationToken = default) =>
        Settings is { } settings
            ? SendAsync(settings, _password, mail, cancellationToken)
            : throw new InvalidOperationException("La messagerie n'est pas paramétrée (Dossier › Paramètres › Messagerie).");

    public Task TestAsync(MailSettings settings, string? password, string to, CancellationToken cancellationToken = default) =>
        SendAsync(settings, password ?? _password,
            new OutgoingMail([to], [], "SmartManagement : message de test",
                "Ce message confirme que la messagerie de SmartManagement est correctement paramétrée.",
                [], CopyToSender: false),
            cancellationToken);

    /// <summary>Adresses saisies par l'utilisateur, séparées par des virgules ou des points-virgules.</summary>
    public static IReadOnlyList<string> SplitAddresses(string? text) =>
        (text ?? string.Empty).Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Vrai si c'est une adresse de la forme utilisée (le domaine reste vérifié par le serveur d'envoi).</summary>
    public static bool IsValidAddress(string address) =>
        MailboxAddress.TryParse(address, out var mailbox) && mailbox.Address.Contains('@');

    private static async Task SendAsync(MailSettings settings, string? password, OutgoingMail mail, CancellationToken cancellationToken)
    {
        var message = new MimeMessage { Subject = mail.Subject };
        var sender = new MailboxAddress(settings.SenderName ?? string.Empty, settings.SenderAddress);
        message.From.Add(sender);
        message.To.AddRange(mail.To.Select(Address));
        message.Cc.AddRange(mail.Cc.Select(Address));
        if (mail.CopyToSender)
            message.Bcc.Add(sender);

        var body = new BodyBuilder { TextBody = mail.Body };
        foreach (var attachment in mail.Attachments)
            await body.Attachments.AddAsync(attachment, cancellationToken);
        message.Body = body.ToMessageBody();

        using var client = new SmtpClient { Timeout = TimeoutMilliseconds };
        await client.ConnectAsync(settings.Host, settings.Port,
            settings.Security switch
            {
                MailSecurity.StartTls => MailKit.Security.SecureSocketOptions.StartTls,
                MailSecurity.SslOnConnect => MailKit.Security.SecureSocketOptions.SslOnConnect,
                MailSecurity.None => MailKit.Security.SecureSocketOptions.None,
                _ => MailKit.Security.SecureSocketOptions.Auto
            }, cancellationToken);
        if (!string.IsNullOrWhiteSpace(settings.UserName))
            await client.AuthenticateAsync(settings.UserName, password ?? string.Empty, cancellationToken);
        await client.SendAsync(message, cancellationToken);
        await client.DisconnectAsync(true, cancellationToken);
        Log.Information("E-mail envoyé à {Recipients} : {Subject} ({Attachments} pièce(s) jointe(s))",
            string.Join(", ", mail.To.Concat(mail.Cc)), mail.Subject, mail.Attachments.Count);
    }

    private static MailboxAddress Address(string address) =>
        MailboxAddress.TryParse(address.Trim(), out var mailbox)
            ? mailbox!
            : throw new FormatException($"L'adresse « {address.Trim()} » n'est pas valide.");
}

/// <summary>Paramètres du serveur SMTP sortant.</summary>
public sealed record MailSettings(
    string Host,
    int Port,
    MailSecurity Security,
    string? UserName,       // identifiant d'authentification (souvent l'adresse e-mail elle-même)
    string SenderAddress,   // adresse affichée comme expéditeur : le SMTP doit y être autorisé
    string? SenderName);    // nom affiché à côté de l'adresse expéditeur

// MailSecurity : déclaré dans IMailService.cs (avec Auto).
