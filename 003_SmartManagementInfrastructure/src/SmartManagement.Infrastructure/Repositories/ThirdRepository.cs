/*
 * Reads, saves, counts references to and deletes single thirds. Reads and deletes filter on the
 * company from the scope provider and load addresses with each third; SaveAsync upserts by id,
 * overwriting the scalar columns of a tracked row and reconciling its addresses through
 * SyncAddresses, and GetUsageAsync reports how many rows in other tables point at a third.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class ThirdRepository : IThirdRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;
    public ThirdRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope) { _context = context; _companyScope = companyScope; }
    /// <summary>
    /// Untracked, with addresses; an id from another company returns null just like a missing one.
    /// </summary>
    public async Task<Third?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) => (await _context.Thirds.AsNoTracking().Include(x => x.Addresses).FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId, cancellationToken))?.ToDomain();
    public async Task<IReadOnlyList<Third>> ListAsync(CancellationToken cancellationToken = default) { var rows = await ScopedThirds().ToListAsync(cancellationToken); var result = new List<Third>(); result.AddRange(rows.Select(x => x.ToDomain())); return result; }
    public async Task<IReadOnlyList<Third>> ListByTypeAsync(ThirdType type, CancellationToken cancellationToken = default) { var query = ScopedThirds().Where(x => x.Type == (int)type); var rows = await query.ToListAsync(cancellationToken); var response = new List<Third>(); response.AddRange(rows.Select(x => x.ToDomain())); return response; }
    /// <summary>
    /// An unknown id inserts the mapped entity; a known one is loaded tracked so SetValues and
    /// SyncAddresses change it in place before the single save.
    /// </summary>
    public async Task SaveAsync(Third third, CancellationToken cancellationToken = default)
    {
        var entity = third.ToEntity();
        var current = await _context.Thirds.Include(x => x.Addresses).FirstOrDefaultAsync(x => x.Id == entity.Id, cancellationToken);
        if (current is null) await _context.Thirds.AddAsync(entity, cancellationToken);
        else { _context.Entry(current).CurrentValues.SetValues(entity); SyncAddresses(current, entity.Addresses); }
        await _context.SaveChangesAsync(cancellationToken);
    }
    /// <summary>
    /// Shared base for both list methods: untracked, with addresses, limited to the current company
    /// and ordered by code.
    /// </summary>
    private IQueryable<ThirdEntity> ScopedThirds() => _context.Thirds.AsNoTracking().Include(x => x.Addresses).Where(x => x.CompanyId == _companyScope.CurrentCompanyId).OrderBy(x => x.Code);

    /// <summary>
    /// Counts commercial documents, payments, child thirds and products that reference the id, each
    /// with its own query.
    /// </summary>
    public async Task<ThirdUsageDto> GetUsageAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var documents = await _context.CommercialDocuments.CountAsync(d => d.ThirdId == id, cancellationToken).ConfigureAwait(false);
        var payments = await _context.Payments.CountAsync(p => p.ThirdId == id, cancellationToken).ConfigureAwait(false);
        var children = await _context.Thirds.CountAsync(t => t.ParentId == id, cancellationToken).ConfigureAwait(false);
        var products = await _context.Products.CountAsync(p => p.CustomerId == id, cancellationToken).ConfigureAwait(false);
        return new ThirdUsageDto(documents, payments, children, products);
    }

    /// <summary>
    /// A missing id, or one outside the current company, returns without saving anything.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entity = await _context.Thirds.Include(x => x.Addresses).FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId, cancellationToken).ConfigureAwait(false);
        if (entity is null) return;
        _context.Thirds.Remove(entity);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reconciles addresses by id: tracked addresses missing from the incoming list are deleted,
    /// matching ids are overwritten and new ids are added in the Added state.
    /// </summary>
    private void SyncAddresses(ThirdEntity existing, ICollection<AddressEntity> addresses)
    {
        foreach (var old in existing.Addresses.Where(a => addresses.All(n => n.Id != a.Id)).ToList())
        { existing.Addresses.Remove(old); _context.Remove(old); }
        foreach (var address in addresses)
        {
            var current = existing.Addresses.FirstOrDefault(a => a.Id == address.Id);
            if (current is null) { existing.Addresses.Add(address); _context.Entry(address).State = EntityState.Added; } else _context.Entry(current).CurrentValues.SetValues(address);
        }
    }
}
