/*
 * Describes an attachment's metadata, size and creation details without its bytes.
 */
namespace SmartManagement.Application.Dto;

public sealed record DocumentAttachmentDto(
    Guid Id,
    Guid DocumentId,
    string FileName,
    string ContentType,
    long Size,
    DateTime CreatedAt,
    string CreatedBy);
