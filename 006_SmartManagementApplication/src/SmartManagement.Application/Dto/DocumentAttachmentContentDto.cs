/*
 * Carries a document attachment's identity, file name, content type and raw bytes.
 */
namespace SmartManagement.Application.Dto;

public sealed record DocumentAttachmentContentDto(
    Guid Id,
    string FileName,
    string ContentType,
    byte[] Content);
