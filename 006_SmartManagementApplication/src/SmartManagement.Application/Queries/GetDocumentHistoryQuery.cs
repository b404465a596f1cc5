using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

/// <summary>Documents liés à un document : le document courant, ses antécédents et ses suivants.</summary>
public sealed record GetDocumentHistoryQuery(Guid Id);

/// <summary>Handler de l'historique de liaison d'un document ; chaque ligne = un document (id, type, numéro) pour permettre un lien direct.</summary>
public sealed class GetDocumentHistoryQueryHandler
    : IHandler<GetDocumentHistoryQuery, IReadOnlyList<DocumentHistoryItemDto>>
{
    private readonly IDocumentHistoryRepository _repository;

    /// <summary>Initialise le handler.</summary>
    public GetDocumentHistoryQueryHandler(IDocumentHistoryRepository repository)
    {
        _repository = repository;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DocumentHistoryItemDto>> HandleAsync(
        GetDocumentHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        var items = await _repository.ListLinkedAsync(query.Id, cancellationToken);
        // Fewer than two items means the document has no linked documents, so nothing is listed.
        if (items.Count < 2)
        {
            return [];
        }

        // Items are ordered by date. On the same date, the type rank decides the order, and ties
        // after that are broken by number.
        return
        [
            .. items.OrderBy(item => item.Date).ThenBy(item => Rank(item.Type))
                .ThenBy(item => item.Number)
        ];
    }

    /// <summary>
    /// Same-day order: quotation, then delivery or receipt, then invoice, then credit note, then
    /// every other type.
    /// </summary>
    private static int Rank(DocumentType type) => type switch
    {
        DocumentType.Quotation => 0,
        DocumentType.GoodDelivery or DocumentType.GoodReceipt => 1,
        DocumentType.CustomerInvoice or DocumentType.SupplierInvoice => 2,
        DocumentType.CustomerCreditNote or DocumentType.SupplierCreditNote => 3,
        _ => 4
    };
}
