/*
 * Stages a commercial document and its line, tax and charge children in the context as inserts,
 * updates or deletes, without saving. A document id with no stored row is added whole. For a known
 * id, the scalar values are overwritten and each child collection is reconciled by Guid id through
 * Sync.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Persistence;

internal static class DocumentPersistence
{
    internal static async Task TrackAsync(SmartManagementDbContext context, CommercialDocument document, CancellationToken cancellationToken)
    {
        var entity = document.ToEntity();
        var existing = await context.CommercialDocuments
            .AsSplitQuery()
            .Include(item => item.Lines)
            .Include(item => item.Taxes)
            .Include(item => item.Charges)
            .FirstOrDefaultAsync(item => item.Id == entity.Id, cancellationToken).ConfigureAwait(false);
        if (existing is null) { await context.CommercialDocuments.AddAsync(entity, cancellationToken).ConfigureAwait(false); return; }

        // SetValues copies only scalar properties, which is why the three child collections are
        // reconciled separately below.
        context.Entry(existing).CurrentValues.SetValues(entity);
        // Any concurrency check on Etag then compares against the version the caller's document
        // carried, not the row just loaded.
        context.Entry(existing).Property(item => item.Etag).OriginalValue = entity.Etag;
        Sync(context, existing.Lines, entity.Lines, item => item.Id);
        Sync(context, existing.Taxes, entity.Taxes, item => item.Id);
        Sync(context, existing.Charges, entity.Charges, item => item.Id);
    }

    private static void Sync<TEntity>(SmartManagementDbContext context, ICollection<TEntity> existing,
        ICollection<TEntity> incoming, Func<TEntity, Guid> id)
        where TEntity : class
    {
        // Example: existing {A, B}, incoming {B, C}. A is removed here, B is updated in place
        // below and C is added. ToList snapshots the matches so removal does not alter what is
        // being enumerated.
        foreach (TEntity item in existing.Where(item => incoming.All(candidate => id(candidate) != id(item))).ToList())
        {
            existing.Remove(item);
            context.Remove(item);
        }

        foreach (TEntity item in incoming)
        {
            TEntity? current = existing.FirstOrDefault(candidate => id(candidate) == id(item));
            if (current is null)
            {
                existing.Add(item);
                context.Entry(item).State = EntityState.Added;
            }
            else
            {
                context.Entry(current).CurrentValues.SetValues(item);
            }
        }
    }
}
