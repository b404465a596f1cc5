/*
 * Lists a document's attachments by passing the document id straight to the repository, which
 * already returns DTOs.
 */
using System.Threading;
using System.Threading.Tasks;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

public sealed record GetDocumentAttachmentsQuery(Guid DocumentId);

public sealed class GetDocumentAttachmentsQueryHandler(IDocumentAttachmentRepository attachments)
    : IHandler<GetDocumentAttachmentsQuery, IReadOnlyList<DocumentAttachmentDto>>
{
    /// <summary>
    /// The repository's task is returned unawaited, so its ordering and empty results pass through
    /// unchanged.
    /// </summary>
    public Task<IReadOnlyList<DocumentAttachmentDto>> HandleAsync(
        GetDocumentAttachmentsQuery query,
        CancellationToken cancellationToken = default)
        => attachments.ListByDocumentAsync(query.DocumentId, cancellationToken);
}
