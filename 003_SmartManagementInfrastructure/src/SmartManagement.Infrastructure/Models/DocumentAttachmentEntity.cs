/*
 * Row for a file attached to one document of one company, with its name, content type, byte size,
 * the file bytes themselves and creation stamps.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class DocumentAttachmentEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public Guid DocumentId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long Size { get; set; }
    public byte[] Content { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}
