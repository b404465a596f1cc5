using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

/// <summary>
/// Port de persistance des pièces jointes d'un document commercial: ensemble chargé
/// avec le document, chargement d'une pièce avec son contenu, ajout et suppression.
/// </summary>
public interface IDocumentAttachmentRepository
{
    Task<DocumentAttachment?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DocumentAttachmentDto>> ListByDocumentAsync(Guid documentId, CancellationToken cancellationToken = default);
    Task AddAsync(DocumentAttachment attachment, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
