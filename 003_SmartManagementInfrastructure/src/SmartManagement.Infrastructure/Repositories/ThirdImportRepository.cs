using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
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
        var distinctKeys=keys.Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var idCodes=new List<Guid>();var codesOnly=new List<string>();
        foreach(var k in distinctKeys){if(Guid.TryParse(k,out var gid))idCodes.Add(gid);else codesOnly.Add(k);}
        var thirdsList=new List<ThirdEntity>();
        foreach(var idBatch in idCodes.Chunk(chunkSize))
        {
            var batchThirds=await _context.Thirds.AsNoTracking()
                .Where(x=>x.CompanyId==companyId && x.Type==(int)type && idBatch.Contains(x.Id))
                .Include(x=>x.Addresses).AsSplitQuery().AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
            thirdsList.AddRange(batchThirds);
        }
        var activeCodes=await _context.ProductCategories.AsNoTracking().Where(x=>x.CompanyId==companyId&&x.IsActive).Select(x=>x.Code).ToListAsync(cancellationToken).ConfigureAwait(false);
        var countries=await _context.ReferenceData.AsNoTracking().Where(x=>x.CompanyId==companyId&&x.Kind=="COUNTRY").OrderBy(x=>x.Type).ThenBy(x=>x.Title).Select(x=>new ReferenceDataItemDto(x.Id,x.Kind,x.Type,x.Code,x.Title,x.Description,x.IsActive)).ToListAsync(cancellationToken).ConfigureAwait(false);
        var languages=await _context.ReferenceData.AsNoTracking().Where(x=>x.CompanyId==companyId&&x.Kind=="LANGUAGE").OrderBy(x=>x.Type).ThenBy(x=>x.Title).Select(x=>new ReferenceDataItemDto(x.Id,x.Kind,x.Type,x.Code,x.Title,x.Description,x.IsActive)).ToListAsync(cancellationToken).ConfigureAwait(false);
        var pemList=new List<LookupItemDto>();
        if(codesOnly.Count>0)
        {
            var wanted=new HashSet<string>(codesOnly.Select(Normalize),StringComparer.Ordinal);
            var catalog=await _context.PeopleAndEntities.AsNoTracking().Where(x=>x.CompanyId==companyId&&x.Kind==type.ToString().ToUpperInvariant()).OrderBy(x=>x.Code).Select(x=>new{x.Id,x.Code,x.Name}).ToListAsync(cancellationToken).ConfigureAwait(false);
            pemList=catalog.Where(x=>wanted.Contains(Normalize(x.Code))||wanted.Contains(Normalize(x.Name))||wanted.Contains(Normalize(x.Code+" — "+x.Name))).Select(x=>new LookupItemDto(x.Id,x.Code,x.Name)).ToList();
        }
        return new ThirdImportSnapshot(thirdsList.Select(EntityMappers.ToDomain).ToArray(),activeCodes,countries,languages,pemList);
    }

    private static string Normalize(string value){var sb=new System.Text.StringBuilder();var normalized=(value??string.Empty).Normalize(System.Text.NormalizationForm.FormD);foreach(var ch in normalized){if(System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)==System.Globalization.UnicodeCategory.NonSpacingMark)continue;sb.Append(char.IsWhiteSpace(ch)?' ':char.ToLowerInvariant(ch));}return string.Join(' ',sb.ToString().Split(' ',StringSplitOptions.RemoveEmptyEntries));}

    public async Task SaveAsync(ThirdImportBatch batch, CancellationToken cancellationToken = default)
    {
        var companyId=batch.CompanyId;
        if(batch.Thirds.Any(third=>third.CompanyId!=companyId)) throw new InvalidOperationException("Tentativa de atualizar tercero fora da empresa autenticada.");
        await using var tx=await _context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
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
            _context.Entry(existing).CurrentValues.SetValues(incoming);
            SyncAddresses(existing,incoming.Addresses);
        }
        foreach(var chunk in newThirds.Chunk(maxInsertBatch)){await _context.Thirds.AddRangeAsync(chunk,cancellationToken).ConfigureAwait(false);await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);_context.ChangeTracker.Clear();}
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        _context.ChangeTracker.Clear();
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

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
