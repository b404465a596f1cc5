using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Ports;

/// <summary>
/// Remontée des flux liés à un document dans les deux sens — documents créés à partir de
/// lui et documents d'origine —, avec le montant engagé, facturé et réglé de chaque lien.
/// </summary>
public interface IDocumentHistoryRepository
{
    Task<IReadOnlyList<DocumentHistoryItemDto>> ListLinkedAsync(Guid documentId, CancellationToken cancellationToken = default);
}
