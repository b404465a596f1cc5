/*
 * Reads and writes commercial documents through the EF Core context and converts stored entities
 * to domain documents with EntityMappers. Full-document reads are untracked and load lines, taxes
 * and charges as split queries. The count, number, pending-list and delete queries also require
 * the company id from the scope provider. Writes first hand each document to
 * DocumentPersistence.TrackAsync, then commit once with SaveChangesAsync. Deletion tracks the
 * updated parents, then removes the document and its attachments, all in one save.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Persistence;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class DocumentRepository : IDocumentRepository
{
    /// <summary>
    /// Shared by every method; the writes rely on its change tracker gathering all changes before
    /// the single SaveChangesAsync call.
    /// </summary>
    private readonly SmartManagementDbContext _context;
    /// <summary>
    /// Its CurrentCompanyId is read inside the query predicates, so it is evaluated whenever such a
    /// query runs.
    /// </summary>
    private readonly ICompanyScopeProvider _companyScope;

    public DocumentRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    /// <summary>
    /// Matches on the id alone and returns null when no row is found.
    /// </summary>
    public async Task<CommercialDocument?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entity = await _context.CommercialDocuments.AsNoTracking()
            .Include(x => x.Lines)
            .Include(x => x.Taxes)
            .Include(x => x.Charges)
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            .ConfigureAwait(false);

        return entity is null ? null : EntityMappers.ToDomain(entity);
    }

    /// <summary>
    /// Fetches only the Number column; gives null when the id is unknown or belongs to another
    /// company.
    /// </summary>
    public async Task<string?> GetNumberAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.CommercialDocuments.AsNoTracking()
            .Where(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId)
            .Select(x => x.Number)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CommercialDocumentSummaryDto>> ListSummariesAsync(ThirdType side, CancellationToken cancellationToken = default)
    {
        // Document types are stored as ints, so the side's enum values are converted before the
        // Contains filter.
        var types = DocumentTypeRules.OfSide(side).Select(t => (int)t).ToList();
        // The third, parent and exercice joins are left joins: a missing row yields an empty name,
        // a null parent number or an empty label instead of dropping the document. Newest date
        // comes first, then the higher number.
        var rows = await (from x in _context.CommercialDocuments.AsNoTracking()
                          where types.Contains(x.DocumentType)
                          join third in _context.Thirds.AsNoTracking() on x.ThirdId equals third.Id into thirds
                          from third in thirds.DefaultIfEmpty()
                          join parent in _context.CommercialDocuments.AsNoTracking() on x.ParentId equals parent.Id into parents
                          from parent in parents.DefaultIfEmpty()
                          join exercice in _context.Exercices.AsNoTracking() on x.ExerciceId equals exercice.Id into exercices
                          from exercice in exercices.DefaultIfEmpty()
                          orderby x.Date descending, x.Number descending
                          select new
            {
                x.Id,
                x.DocumentType,
                x.Status,
                x.Number,
                x.Reference,
                x.Date,
                x.ThirdId,
                ThirdName = third == null ? string.Empty : third.Name,
                x.ParentId,
                ParentNumber = parent == null ? null : parent.Number,
                x.WithoutTaxAmount,
                x.VatAmount,
                x.TotalAmount,
                x.RetentionRate,
                x.CreatedAt,
                x.ExerciceId,
                ExerciceLabel = exercice == null ? string.Empty : exercice.Label,
                x.SourceIds
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Resolve the numbers of the source documents.
        var sourceIds = rows.SelectMany(x => x.SourceIds).Distinct().ToArray();
        // Skips the second query when no row has sources and uses an empty dictionary instead;
        // otherwise it loads every referenced source's number in one round trip.
        var sourceNumbers = sourceIds.Length == 0
            ? []
            : await _context.CommercialDocuments
                .Where(x => sourceIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.Number, cancellationToken)
                .ConfigureAwait(false);

        // For example, VatAmount 190.00 at RetentionRate 25 gives 190.00 × 25 / 100 = 47.50
        // withheld, so a TotalAmount of 1190.00 yields a liquid amount of 1142.50. Halves round
        // away from zero, so 0.125 becomes 0.13.
        return [.. rows.Select(x =>
        {
            // The liquid (after-tax) amount is what the parties actually exchange:
            // a retention at source is withheld, never received.
            var withheld = Math.Round(x.VatAmount * x.RetentionRate / 100m, 2, MidpointRounding.AwayFromZero);
            // The parent column shows the single parent's number when the document has no sources;
            // otherwise it shows its source numbers joined by ", " in stored order.
            return new CommercialDocumentSummaryDto(
            x.Id,
            (DocumentType)x.DocumentType,
            (DocumentStatus)x.Status,
            x.Number,
            x.Reference,
            DateOnly.FromDateTime(x.Date),
            x.ThirdId,
            x.ThirdName,
            x.SourceIds.Length == 0 ? x.ParentNumber : string.Join(", ", x.SourceIds.Select(id => sourceNumbers[id])),
            x.WithoutTaxAmount,
            x.VatAmount,
            x.TotalAmount,
            x.TotalAmount - withheld,
            x.CreatedAt,
            x.ExerciceId,
            x.ExerciceLabel);
        })];
    }

    /// <summary>
    /// Returns full documents of any of the given types for one third, with the same child
    /// collections loaded as GetByIdAsync.
    /// </summary>
    public async Task<IReadOnlyList<CommercialDocument>> ListByTypeAndThirdAsync(IEnumerable<DocumentType> types, Guid thirdId, CancellationToken cancellationToken = default)
    {
        var typeInts = types.Select(t => (int)t).ToList();
        var entities = await _context.CommercialDocuments.AsNoTracking()
            .Include(x => x.Lines)
            .Include(x => x.Taxes)
            .Include(x => x.Charges)
            .AsSplitQuery()
            .Where(x => typeInts.Contains(x.DocumentType) && x.ThirdId == thirdId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return [.. entities.Select(x => EntityMappers.ToDomain(x))];
    }

    /// <summary>
    /// Counts in the database without loading rows; it uses the same status list as
    /// ListPendingAsync, so the two agree.
    /// </summary>
    public async Task<int> CountPendingAsync(Guid exerciceId, CancellationToken cancellationToken = default)
    {
        var statuses = PendingStatusValues();
        return await _context.CommercialDocuments.AsNoTracking()
            .CountAsync(x => x.CompanyId == _companyScope.CurrentCompanyId && x.ExerciceId == exerciceId && statuses.Contains(x.Status), cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CommercialDocument>> ListPendingAsync(Guid exerciceId, CancellationToken cancellationToken = default)
    {
        var statuses = PendingStatusValues();
        var entities = await _context.CommercialDocuments.AsNoTracking()
            .Include(x => x.Lines)
            .Include(x => x.Taxes)
            .Include(x => x.Charges)
            .AsSplitQuery()
            .Where(x => x.CompanyId == _companyScope.CurrentCompanyId && x.ExerciceId == exerciceId && statuses.Contains(x.Status))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return [.. entities.Select(x => EntityMappers.ToDomain(x))];
    }

    /// <summary>
    /// Builds a fresh int list from the domain's pending statuses, because Status is stored as an
    /// int column.
    /// </summary>
    private static List<int> PendingStatusValues() =>
        CommercialDocument.PendingStatuses.Select(s => (int)s).ToList();

    public Task SaveAsync(CommercialDocument document, CancellationToken cancellationToken = default)
        => SaveAsync([document], cancellationToken);

    /// <summary>
    /// Every document is tracked before one SaveChangesAsync call, so the whole batch is written in
    /// that single call; an empty list still calls SaveChangesAsync.
    /// </summary>
    public async Task SaveAsync(IReadOnlyList<CommercialDocument> documents, CancellationToken cancellationToken = default)
    {
        foreach (var document in documents)
        {
            await DocumentPersistence.TrackAsync(_context, document, cancellationToken).ConfigureAwait(false);
        }
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True when any document other than exceptId points to parentId, either as its ParentId or
    /// within its SourceIds; excluding exceptId keeps the child being removed from counting itself.
    /// </summary>
    public Task<bool> HasOtherChildrenAsync(Guid parentId, Guid exceptId, CancellationToken cancellationToken = default)
        => _context.CommercialDocuments.AsNoTracking()
            .AnyAsync(x => x.Id != exceptId && (x.ParentId == parentId || x.SourceIds.Contains(parentId)), cancellationToken);

    /// <summary>
    /// Parents are tracked first so their updates go into the same SaveChangesAsync call as the
    /// deletion.
    /// </summary>
    public async Task DeleteAsync(Guid id, IReadOnlyList<CommercialDocument> updatedParents, CancellationToken cancellationToken = default)
    {
        foreach (var parent in updatedParents)
        {
            await DocumentPersistence.TrackAsync(_context, parent, cancellationToken).ConfigureAwait(false);
        }

        // Loaded with tracking, unlike the reads, because Remove needs a tracked entity; its
        // lines, taxes and charges are included so they are tracked as well.
        var entity = await _context.CommercialDocuments.Include(x => x.Lines)
            .Include(x => x.Taxes).Include(x => x.Charges)
            .AsSplitQuery().FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId, cancellationToken).ConfigureAwait(false);
        // An unknown id, or one owned by another company, ends the call here without calling
        // SaveChangesAsync.
        if (entity is null)
        {
            return;
        }

        // Attachments are queried and removed explicitly, and their removal is saved together with
        // the document's.
        var attachments = await _context.DocumentAttachments
            .Where(a => a.DocumentId == id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        _context.DocumentAttachments.RemoveRange(attachments);

        _context.CommercialDocuments.Remove(entity);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
