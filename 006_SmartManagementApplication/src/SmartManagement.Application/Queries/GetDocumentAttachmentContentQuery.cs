/*
 * Loads one attachment by its id through the attachment repository and copies its id, file name,
 * content type and content into a DTO, giving null when the repository finds nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

public sealed record GetDocumentAttachmentContentQuery(Guid Id);

public sealed class GetDocumentAttachmentContentQueryHandler(IDocumentAttachmentRepository attachments)
    : IHandler<GetDocumentAttachmentContentQuery, DocumentAttachmentContentDto?>
{
    public async Task<DocumentAttachmentContentDto?> HandleAsync(
        GetDocumentAttachmentContentQuery query,
        CancellationToken cancellationToken = default)
    {
        var attachment = await attachments.GetByIdAsync(query.Id, cancellationToken);
        // A missing attachment comes back as null rather than an exception, so callers must check
        // for null.
        return attachment is null
            ? null
            : new DocumentAttachmentContentDto(attachment.Id, attachment.FileName, attachment.ContentType, attachment.Content);
    }
}
