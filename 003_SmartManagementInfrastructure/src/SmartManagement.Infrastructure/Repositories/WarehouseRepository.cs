/*
 * Loads, saves, checks and deletes warehouses for the current company, mapping between the domain
 * Warehouse and the stored entity. Reads filter by the scoped company id, and SaveAsync and a
 * successful TryDeleteAsync commit at once through SaveChangesAsync. Deletion is refused while the
 * warehouse is the default one or is referenced by products, stock movements or inventory
 * balances.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class WarehouseRepository : IWarehouseRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;

    public WarehouseRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    /// <summary>
    /// Returns null both when the id is unknown and when it belongs to another company.
    /// </summary>
    public async Task<Warehouse?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        WarehouseEntity? entity = await _context.Warehouses.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId, cancellationToken);
        return entity?.ToDomain();
    }

    public async Task<IReadOnlyList<Warehouse>> ListAsync(CancellationToken cancellationToken = default)
    {
        List<WarehouseEntity> list = await _context.Warehouses.AsNoTracking()
            .Where(x => x.CompanyId == _companyScope.CurrentCompanyId)
            .OrderBy(x => x.Code)
            .ToListAsync(cancellationToken);

        return [.. list.Select(x => x.ToDomain())];
    }

    public async Task SaveAsync(Warehouse warehouse, CancellationToken cancellationToken = default)
    {
        WarehouseEntity entity = warehouse.ToEntity();
        // Existence is checked untracked and by Id alone. Update then marks every property of the
        // mapped entity as modified rather than comparing values.
        bool exists = await _context.Warehouses.AsNoTracking().AnyAsync(x => x.Id == entity.Id, cancellationToken);
        if (exists)
        {
            _context.Warehouses.Update(entity);
        }
        else
        {
            await _context.Warehouses.AddAsync(entity, cancellationToken);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> CodeExistsAsync(string code, Guid? exceptId, CancellationToken cancellationToken = default)
    {
        // When editing, pass the warehouse's own id as exceptId so its current code is not
        // counted; null checks every warehouse of the company.
        return await _context.Warehouses.AsNoTracking().AnyAsync(x => x.CompanyId == _companyScope.CurrentCompanyId && x.Code == code && x.Id != exceptId, cancellationToken);
    }

    public async Task<bool> TryDeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        bool isDefault = await _context.Warehouses.AnyAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId && x.IsDefault, cancellationToken);
        // Each flag ORs in the previous ones, so querying stops at the first blocker. As a result,
        // referencedByBalances ends up meaning that any blocker was found, default status
        // included.
        bool referencedByProducts = isDefault
            || await _context.Products.AnyAsync(x => x.Warehouses.Any(w => w.WarehouseId == id), cancellationToken);
        bool referencedByMovements = referencedByProducts
            || await _context.StockMovements.AsNoTracking().AnyAsync(x => x.WarehouseId == id || x.CounterpartyWarehouseId == id, cancellationToken);
        bool referencedByBalances = referencedByMovements
            || await _context.InventoryBalances.AsNoTracking().AnyAsync(x => x.WarehouseId == id, cancellationToken);

        if (referencedByBalances)
        {
            return false;
        }

        WarehouseEntity? entity = await _context.Warehouses
            .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId, cancellationToken);
        // An id that is missing or belongs to another company is reported as deleted.
        if (entity == null)
        {
            return true;
        }
        _context.Warehouses.Remove(entity);
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
