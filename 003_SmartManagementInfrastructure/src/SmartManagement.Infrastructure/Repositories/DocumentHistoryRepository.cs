/*
 * Returns every commercial document linked to a given one within the current company, as history
 * items. It reads the requested document's third party, loads all of that company's documents for
 * the same third party, and builds an undirected adjacency map from parent and source references.
 * A breadth-first walk from the requested document then collects everything reachable. Results
 * keep the loaded order, and only the requested item is flagged.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class DocumentHistoryRepository : IDocumentHistoryRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;

    public DocumentHistoryRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    public async Task<IReadOnlyList<DocumentHistoryItemDto>> ListLinkedAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        // Both queries filter on this company, so a document of another company is treated as not
        // found.
        var companyId = _companyScope.CurrentCompanyId;

        // Carrega em memória os documentos do mesmo cliente/fornecedor e percorre a cadeia de
        // origem/derivação (ParentId/SourceIds) nos dois sentidos a partir do documento pedido,
        // tornando o grafo inteiro visível.
        var thirdId = await _context.CommercialDocuments.AsNoTracking()
            .Where(d => d.Id == documentId && d.CompanyId == companyId)
            .Select(d => (Guid?)d.ThirdId)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // An unknown id stops here with an empty list, before the wider query runs.
        if (thirdId is null) return Array.Empty<DocumentHistoryItemDto>();

        var scope = _context.CommercialDocuments.AsNoTracking()
            .Where(d => d.CompanyId == companyId && d.ThirdId == thirdId);

        var documents = await scope
            .Select(d => new
            {
                d.Id,
                d.ParentId,
                d.SourceIds,
                d.DocumentType,
                d.Number,
                d.Date,
                d.Status,
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Each link is stored in both directions, so the walk reaches both ancestors and derived
        // documents. For example, if A has ParentId B, then links[A] holds B and links[B] holds A.
        var links = new Dictionary<Guid, List<Guid>>();
        foreach (var d in documents)
        {
            if (d.ParentId is { } parentId)
            {
                AddLink(links, d.Id, parentId);
            }

            foreach (var sourceId in d.SourceIds)
            {
                AddLink(links, d.Id, sourceId);
            }
        }

        // The set is seeded with the start id. Add returns false for ids already seen, which stops
        // cycles and repeated links.
        var reached = new HashSet<Guid> { documentId };
        var queue = new Queue<Guid>([documentId]);
        while (queue.TryDequeue(out var currentId))
        {
            // Ids with no links fall back to an empty collection.
            foreach (var linkedId in links.GetValueOrDefault(currentId) ?? [])
            {
                if (reached.Add(linkedId))
                {
                    queue.Enqueue(linkedId);
                }
            }
        }

        // The requested document is in the set, so it appears here with the last argument true.
        // Stored numbers are cast to the enums, and the date part is taken from Date.
        return
        [
            .. documents.Where(d => reached.Contains(d.Id))
                .Select(d => new DocumentHistoryItemDto(
                    d.Id,
                    (DocumentType)d.DocumentType,
                    d.Number,
                    DateOnly.FromDateTime(d.Date),
                    (DocumentStatus)d.Status,
                    d.Id == documentId)),
        ];
    }

    /// <summary>
    /// A pair linked twice gets duplicate entries. The walk's visited set absorbs them.
    /// </summary>
    private static void AddLink(Dictionary<Guid, List<Guid>> links, Guid a, Guid b)
    {
        if (!links.TryGetValue(a, out var listA)) links[a] = listA = [];
        listA.Add(b);
        if (!links.TryGetValue(b, out var listB)) links[b] = listB = [];
        listB.Add(a);
    }
}
