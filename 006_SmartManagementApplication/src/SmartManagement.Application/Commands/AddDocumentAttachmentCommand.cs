/*
 * Adds an attachment to a commercial document of the current company and returns its description.
 * The handler loads the document and refuses it when it is missing, belongs to another company or
 * has a type that does not allow attachments. It then stores a new attachment stamped with the
 * current company and user and maps it to a DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>Attaches a file to a commercial document.</summary>
public sealed record AddDocumentAttachmentCommand(Guid DocumentId, string FileName, string ContentType, byte[] Content);

public sealed class AddDocumentAttachmentCommandHandler(
    IDocumentAttachmentRepository attachments,
    IDocumentRepository documents,
    ICompanyScopeProvider companyScope)
    : IHandler<AddDocumentAttachmentCommand, DocumentAttachmentDto>
{
    public async Task<DocumentAttachmentDto> HandleAsync(AddDocumentAttachmentCommand command, CancellationToken cancellationToken = default)
    {
        var document = await documents.GetByIdAsync(command.DocumentId, cancellationToken);
        // A document of another company gets the same message as a missing one.
        if (document is null || document.CompanyId != companyScope.CurrentCompanyId)
        {
            throw new DomainException("The document does not exist.");
        }

        if (!document.Type.AllowsAttachments())
        {
            throw new DomainException("Les pièces jointes sont réservées aux commandes et aux factures.");
        }

        var attachment = new DocumentAttachment(
            companyScope.CurrentCompanyId, document.Id, command.FileName, command.ContentType, command.Content,
            companyScope.CurrentUserId);
        await attachments.AddAsync(attachment, cancellationToken);
        return new DocumentAttachmentDto(
            attachment.Id, attachment.DocumentId, attachment.FileName, attachment.ContentType, attachment.Size,
            attachment.CreatedAt, attachment.CreatedBy ?? string.Empty);
    }
}
