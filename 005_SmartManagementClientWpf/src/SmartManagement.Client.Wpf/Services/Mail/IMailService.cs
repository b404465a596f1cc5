namespace SmartManagement.Client.Wpf.Services.Mail;

/// <summary>Outgoing mail: settings, sending and connection test.</summary>
public interface IMailService
{
    /// <summary>The current mail settings.</summary>
    MailSettings Settings { get; }

    /// <summary>True when a password is stored.</summary>
    bool HasPassword { get; }

    void Save(MailSettings settings, string password);

    Task SendAsync(OutgoingMail mail, CancellationToken cancellationToken = default);

    Task TestAsync(MailSettings settings, string password, string to, CancellationToken cancellationToken = default);
}

/// <summary>Sending transport applied to new connections.</summary>
public enum MailSecurity
{
    /// <summary>Upgrade a cleartext connection with STARTTLS.</summary>
    StartTls,

    /// <summary>TLS from the first byte (usually port 465).</summary>
    SslOnConnect,

    /// <summary>Pick between the two from the port.</summary>
    Auto,

    /// <summary>Cleartext connection.</summary>
    None
}
