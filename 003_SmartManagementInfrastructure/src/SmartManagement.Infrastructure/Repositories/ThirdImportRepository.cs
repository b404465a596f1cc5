/*
 * Resolves import keys to existing thirds and saves import batches, always within the company
 * given by the scope provider. LoadAsync matches Guid keys by id and other keys by normalized
 * code, name or "code — name", then returns those thirds with the lookup lists an import needs as
 * a ThirdImportSnapshot. SaveAsync updates the thirds the company already has, inserts the rest in
 * chunks, and reconciles addresses through SyncAddresses.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class ThirdImportRepository : IThirdImportRepository
{
    private SmartManagementDbContext _context;
    private ICompanyScopeProvider _companyScope;
    public ThirdImportRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope){_context=context;_companyScope=companyScope;}

    public async Task<ThirdImportSnapshot> LoadAsync(ThirdType type, IReadOnlyCollection<string> keys, CancellationToken cancellationToken = default)
    {
        var companyId=_companyScope.CurrentCompanyId;const int chunkSize=300;
        // Blank keys are dropped and the rest trimmed and deduplicated ignoring case, so " Acme"
        // and "ACME" count once.
        var distinctKeys=keys.Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var thirdIds=new List<Guid>();var codesOnly=new List<string>();
        // Guid-shaped keys are taken as ids; every other key, such as "C001", is matched later by
        // code or name.
        foreach(var k in distinctKeys){if(Guid.TryParse(k,out var gid))thirdIds.Add(gid);else codesOnly.Add(k);}
        var otherTypeCodes=new List<string>();
        if(codesOnly.Count>0)
        {
            var wanted=new HashSet<string>(codesOnly.Select(Normalize),StringComparer.Ordinal);
            // The company's whole catalog is read into memory because matching uses Normalize, a
            // .NET method the query cannot run in the database.
            var catalog=await _context.Thirds.AsNoTracking().Where(x=>x.CompanyId==companyId).OrderBy(x=>x.Code).Select(x=>new{x.Id,x.Type,x.Code,x.Name}).ToListAsync(cancellationToken).ConfigureAwait(false);
            // A third of the requested type matches when its code, its name or the combined "code
            // — name" label normalizes to a wanted key.
            thirdIds.AddRange(catalog.Where(x=>x.Type==(int)type&&(wanted.Contains(Normalize(x.Code))||wanted.Contains(Normalize(x.Name))||wanted.Contains(Normalize(x.Code+" — "+x.Name)))).Select(x=>x.Id));
            // Keys equal to the code of a third of another type are returned as the snapshot's
            // last list.
            otherTypeCodes=catalog.Where(x=>x.Type!=(int)type&&wanted.Contains(Normalize(x.Code))).Select(x=>x.Code).ToList();
        }
        var thirdsList=new List<ThirdEntity>();
        // Ids are deduplicated and queried 300 at a time to bound each Contains list; the type and
        // company filters are repeated, so a Guid key of another type or company yields nothing.
        foreach(var idBatch in thirdIds.Distinct().Chunk(chunkSize))
        {
            var batchThirds=await _context.Thirds.AsNoTracking()
                .Where(x=>x.CompanyId==companyId && x.Type==(int)type && idBatch.Contains(x.Id))
                .Include(x=>x.Addresses).AsSplitQuery().AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
            thirdsList.AddRange(batchThirds);
        }
        var legalStatuses=await _context.ReferenceDatas.AsNoTracking().Where(x=>x.Type==ReferenceDataTypes.LegalStatus).OrderBy(x=>x.Type).ThenBy(x=>x.Description).Select(x=>new ReferenceDataItemDto(x.Id,x.Type,x.Code,x.Description??x.Code,x.Rate)).ToListAsync(cancellationToken).ConfigureAwait(false);
        var families=await _context.ReferenceDatas.AsNoTracking().Where(x=>x.Type==ReferenceDataTypes.ThirdFamily).OrderBy(x=>x.Type).ThenBy(x=>x.Description).Select(x=>new ReferenceDataItemDto(x.Id,x.Type,x.Code,x.Description??x.Code,x.Rate)).ToListAsync(cancellationToken).ConfigureAwait(false);
        // Salespeople are active users flagged as salesperson who are admins or hold an access row
        // for the current company, shown by full name or else user name.
        var commercials=await _context.Users.AsNoTracking().Where(x=>x.IsActive&&x.IsSalesperson&&(x.IsAdmin||x.Access.Any(a=>a.CompanyId==companyId))).OrderBy(x=>x.FullName??x.UserName).Select(x=>new LookupItemDto(x.Id,x.FullName??x.UserName)).ToListAsync(cancellationToken).ConfigureAwait(false);
        var paymentTerms=await _context.PaymentTerms.AsNoTracking().Where(x=>x.CompanyId==companyId).OrderBy(x=>x.Name).Select(x=>new LookupItemDto(x.Id,x.Name)).ToListAsync(cancellationToken).ConfigureAwait(false);
        return new ThirdImportSnapshot(thirdsList.Select(EntityMappers.ToDomain).ToArray(),legalStatuses,families,commercials,paymentTerms,otherTypeCodes);
    }

    /// <summary>
    /// Strips accents by decomposing to FormD and dropping non-spacing marks, lowercases, and
    /// collapses whitespace runs to single spaces, so "  José\tSILVA " becomes "jose silva"; null
    /// becomes an empty string.
    /// </summary>
    private static string Normalize(string value){var sb=new System.Text.StringBuilder();var normalized=(value??string.Empty).Normalize(System.Text.NormalizationForm.FormD);foreach(var ch in normalized){if(System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)==System.Globalization.UnicodeCategory.NonSpacingMark)continue;sb.Append(char.IsWhiteSpace(ch)?' ':char.ToLowerInvariant(ch));}return string.Join(' ',sb.ToString().Split(' ',StringSplitOptions.RemoveEmptyEntries));}

    public async Task SaveAsync(ThirdImportBatch batch, CancellationToken cancellationToken = default)
    {
        var companyId=_companyScope.CurrentCompanyId;
        // Rejects the whole batch before any read or write if one third belongs to another
        // company.
        if(batch.Thirds.Any(third=>third.CompanyId!=companyId)) throw new InvalidOperationException("Tentativa de atualizar tercero fora da empresa autenticada.");
        // Non-relational providers get no transaction, so tx stays null and the commit below is
        // skipped.
        await using var tx=_context.Database.IsRelational()?await _context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false):null;
        var existingById=new Dictionary<Guid,ThirdEntity>(); 
        const int chunkSize=300; const int maxInsertBatch=200;
        foreach(var idBatch in batch.Thirds.Select(third=>third.Id).Chunk(chunkSize))
        {
            var loaded=await _context.Thirds
                .Where(x=>x.CompanyId==companyId && idBatch.Contains(x.Id))
                .Include(x=>x.Addresses).ToDictionaryAsync(third=>third.Id,cancellationToken).ConfigureAwait(false);
            foreach(var kv in loaded)existingById[kv.Key]=kv.Value;
        }
        var newThirds=new List<ThirdEntity>();
        foreach(var third in batch.Thirds)
        {
            var incoming=EntityMappers.ToEntity(third);
            if(!existingById.TryGetValue(incoming.Id,out var existing)){newThirds.Add(incoming);continue;}
            // SetValues copies only scalar properties onto the tracked row, so addresses are
            // reconciled separately.
            _context.Entry(existing).CurrentValues.SetValues(incoming);
            SyncAddresses(existing,incoming.Addresses);
        }
        // New thirds are inserted 200 per SaveChanges with the tracker cleared after each; the
        // first save also writes the pending updates to existing thirds, since they are still
        // tracked at that point.
        foreach(var chunk in newThirds.Chunk(maxInsertBatch)){await _context.Thirds.AddRangeAsync(chunk,cancellationToken).ConfigureAwait(false);await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);_context.ChangeTracker.Clear();}
        // Saves the updates when no insert chunk ran, then clears tracking so later work on this
        // context starts empty.
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        _context.ChangeTracker.Clear();
        if(tx is not null)await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reconciles addresses by id: tracked addresses absent from the incoming list are deleted,
    /// incoming ones with a matching id overwrite it and the rest are added. For example existing
    /// {A,B} and incoming {B,C} deletes A, updates B and adds C.
    /// </summary>
    private void SyncAddresses(Models.ThirdEntity existing, ICollection<Models.AddressEntity> addresses)
    {
        foreach (var old in existing.Addresses.Where(current => addresses.All(incoming => incoming.Id != current.Id)).ToList())
        {
            existing.Addresses.Remove(old);
            _context.Remove(old);
        }

        foreach (var address in addresses)
        {
            var current = existing.Addresses.FirstOrDefault(item => item.Id == address.Id);
            if (current is null)
            {
                existing.Addresses.Add(address);
                _context.Entry(address).State = EntityState.Added;
            }
            else _context.Entry(current).CurrentValues.SetValues(address);
        }
    }
}
