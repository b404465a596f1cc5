namespace SmartManagement.Client.Wpf.Services.Mail;

/// <summary>What a window hands over when it asks to be sent by mail.</summary>
public sealed record MailDraft(
    string To,
    string Subject,
    string Body,
    IReadOnlyList<string> Attachments)
{
    /// <summary>
    /// What the window does once it has been sent, for example flagging the documents.
    /// </summary>
    public Func<IReadOnlyList<string>, Task>? OnSent { get; init; }
}
