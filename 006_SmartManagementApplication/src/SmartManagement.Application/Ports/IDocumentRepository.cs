/*
 * Persistence port for commercial documents: loading, summaries per side, lists by type and third
 * or pending in an exercice, saving one or many, and deletion that carries updated parents.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Ports;

public interface IDocumentRepository
{
    Task<CommercialDocument?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns only the document number, not the entity, and the result is nullable.
    /// </summary>
    Task<string?> GetNumberAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CommercialDocumentSummaryDto>> ListSummariesAsync(ThirdType side, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CommercialDocument>> ListByTypeAndThirdAsync(IEnumerable<DocumentType> types, Guid thirdId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The count and the list take the same exercice filter, so a caller can check the count before
    /// loading entities.
    /// </summary>
    Task<int> CountPendingAsync(Guid exerciceId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CommercialDocument>> ListPendingAsync(Guid exerciceId, CancellationToken cancellationToken = default);

    /// <summary>Sauvegarde un document; le parent lié éventuel est mis à jour dans la même transaction.</summary>
    Task SaveAsync(CommercialDocument document, CancellationToken cancellationToken = default);

    /// <summary>Sauvegarde un ensemble de documents (conversion multi-documents).</summary>
    Task SaveAsync(IReadOnlyList<CommercialDocument> documents, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks whether parentId has children other than exceptId.
    /// </summary>
    Task<bool> HasOtherChildrenAsync(Guid parentId, Guid exceptId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller passes the parents it has already updated, so their changes go with the removal.
    /// </summary>
    Task DeleteAsync(Guid id, IReadOnlyList<CommercialDocument> updatedParents, CancellationToken cancellationToken = default);
}
