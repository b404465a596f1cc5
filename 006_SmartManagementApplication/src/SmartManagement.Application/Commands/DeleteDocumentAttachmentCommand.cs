/*
 * Deletes a document attachment by id. The handler first looks the attachment up: an unknown id
 * returns false, otherwise the repository deletes it and the handler returns true.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Commands;

/// <summary>Deletes a document attachment.</summary>
public sealed record DeleteDocumentAttachmentCommand(Guid Id);

public sealed class DeleteDocumentAttachmentCommandHandler(IDocumentAttachmentRepository attachments)
    : IHandler<DeleteDocumentAttachmentCommand, bool>
{
    private IDocumentAttachmentRepository _attachments = attachments;

    public async Task<bool> HandleAsync(DeleteDocumentAttachmentCommand command, CancellationToken cancellationToken = default)
    {
        // The fetched attachment itself is discarded, since only its existence matters here.
        if (await _attachments.GetByIdAsync(command.Id, cancellationToken) is null)
        {
            return false;
        }

        await _attachments.DeleteAsync(command.Id, cancellationToken);
        return true;
    }
}
