/*
 * Loads and saves companies through an Entity Framework Core context, converting between
 * persistence entities and domain Company objects with EntityMappers. Reads bring in the legal
 * status and address; ListAsync skips change tracking, GetByIdAsync does not. SaveAsync inserts or
 * updates by id, adds a default warehouse when inserting, and reconciles the address through
 * SyncAddress before one SaveChangesAsync commits everything.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Mapping;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class CompanyRepository(SmartManagementDbContext context) : ICompanyRepository
{
    private readonly SmartManagementDbContext _context = context;

    public async Task<Company?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entity = await _context.Companies
            .Include(x => x.LegalStatus)
            .Include(x => x.Address)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

        return entity is null ? null : EntityMappers.ToDomain(entity);
    }

    public async Task<IReadOnlyList<Company>> ListAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _context.Companies
            .AsNoTracking()
            .Include(x => x.LegalStatus)
            .Include(x => x.Address)
            .ToListAsync(cancellationToken);

        var result = new List<Company>();
        result.AddRange(entities.Select(EntityMappers.ToDomain));
        return result.AsReadOnly();
    }

    public async Task<string> NextCodeAsync(string prefix, CancellationToken cancellationToken = default)
    {
        var start = $"{prefix}-";
        var current = await _context.Companies.AsNoTracking()
            .Where(x => x.Code.StartsWith(start))
            .Select(x => x.Code)
            .ToListAsync(cancellationToken);

        // Suffixes that fail to parse count as 0. For prefix "CMP" with codes CMP-000007 and
        // CMP-ABC, max is 7 and the result is CMP-000008. With no matches, DefaultIfEmpty yields
        // CMP-000001.
        var max = current.Select(c => int.TryParse(c[start.Length..], out var n) ? n : 0).DefaultIfEmpty(0).Max();
        return $"{start}{max + 1:D6}";
    }

    public async Task SaveAsync(Company company, CancellationToken cancellationToken = default)
    {
        var entity = EntityMappers.ToEntity(company);
        // The address is loaded with the company so SyncAddress can compare it against the
        // incoming one.
        var existing = await _context.Companies.Include(x => x.Address).FirstOrDefaultAsync(x => x.Id == entity.Id, cancellationToken);
        if (existing is null)
        {
            await _context.Companies.AddAsync(entity, cancellationToken);

            // Auto-create primary warehouse using company address
            if (!await _context.Warehouses.AnyAsync(w => w.CompanyId == company.Id && w.IsDefault, cancellationToken))
            {
                var addr = company.Address;
                // Blank parts are dropped before joining with ", ". A missing address leaves the
                // warehouse location null.
                var addrStr = addr is null ? null : string.Join(", ", new[]
                {
                    addr.Line1, addr.Line2, addr.ZipCode, addr.City, addr.Country
                }.Where(part => !string.IsNullOrWhiteSpace(part)));

                var warehouse = new Warehouse(
                    companyId: company.Id,
                    code: "ENT-PRINCIPAL",
                    name: "Entrepôt principal",
                    location: addrStr);
                warehouse.SetDefault(true);

                await _context.Warehouses.AddAsync(EntityMappers.ToEntity(warehouse), cancellationToken);
            }
        }
        else
        {
            // SetValues copies scalar properties only, so the address navigation needs its own
            // handling below.
            _context.Entry(existing).CurrentValues.SetValues(entity);
            SyncAddress(existing, entity.Address);
        }

        // Company, warehouse and address changes are written in this single call.
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Removes, attaches or updates the tracked address to match the incoming one.
    /// </summary>
    private void SyncAddress(Models.CompanyEntity existing, Models.AddressEntity? incoming)
    {
        if (incoming is null)
        {
            if (existing.Address is not null)
            {
                _context.Remove(existing.Address);
            }

            return;
        }

        if (existing.Address is null)
        {
            existing.Address = incoming;
            _context.Entry(incoming).State = EntityState.Added;
            return;
        }

        // The incoming row takes the existing key so SetValues updates the tracked row instead of
        // changing its key.
        incoming.Id = existing.Address.Id;
        _context.Entry(existing.Address).CurrentValues.SetValues(incoming);
    }
}
