/*
 * Presents an attachment DTO for display. It gives the upper-case extension without its dot, a
 * size label, and an added label with local time and an optional author.
 */
using System.IO;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Models;

public sealed class DocumentAttachmentItem
{
    public DocumentAttachmentItem(DocumentAttachmentDto attachment)
    {
        Attachment = attachment;
    }

    public DocumentAttachmentDto Attachment { get; }
    public Guid Id => Attachment.Id;
    public string FileName => Attachment.FileName;
    public string Extension => Path.GetExtension(FileName).TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// Uses thresholds of 1024. For example, 512 gives "512 o", 1536 gives 1.5 Ko with the current
    /// culture's separator, and 2097152 gives "2 Mo".
    /// </summary>
    public string SizeLabel => Attachment.Size switch
    {
        < 1024L => $"{Attachment.Size} o",
        < 1024L * 1024 => $"{Attachment.Size / 1024.0:0.#} Ko",
        _ => $"{Attachment.Size / (1024.0 * 1024.0):0.#} Mo"
    };

    public string AddedLabel => "Ajouté le " + Attachment.CreatedAt.ToLocalTime().ToString("g")
        + (string.IsNullOrWhiteSpace(Attachment.CreatedBy) ? string.Empty : " par " + Attachment.CreatedBy);
}
