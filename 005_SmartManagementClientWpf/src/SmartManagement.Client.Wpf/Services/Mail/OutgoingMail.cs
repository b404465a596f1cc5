namespace SmartManagement.Client.Wpf.Services.Mail;

/// <summary>Message à envoyer : destinataires, texte, et fichiers joints (les PDF de l'avis, générés juste avant).</summary>
public sealed record OutgoingMail(
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    string Subject,
    string Body,
    IReadOnlyList<string> Attachments,
    bool CopyToSender);
