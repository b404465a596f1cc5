/*
 * Reads and writes inventory balances through the Entity Framework context, converting between
 * stored rows and domain objects with EntityMappers. Every read filters by the company id the
 * scope provider reports and runs without change tracking, so the returned objects are detached
 * from the context. SaveAsync inserts or updates by id and commits at once.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Mapping;

namespace SmartManagement.Infrastructure.Repositories;

internal sealed class InventoryBalanceRepository : IInventoryBalanceRepository
{
    private readonly SmartManagementDbContext _dbContext;
    /// <summary>
    /// The company id is read each time a query runs, not captured when the repository is built.
    /// </summary>
    private readonly ICompanyScopeProvider _companyScope;

    public InventoryBalanceRepository(SmartManagementDbContext dbContext, ICompanyScopeProvider companyScope)
    {
        _dbContext = dbContext;
        _companyScope = companyScope;
    }

    public async Task<InventoryBalance?> GetByProductAndWarehouseAsync(Guid productId, Guid warehouseId, CancellationToken cancellationToken = default)
    {
        var entity = await _dbContext.InventoryBalances
            .AsNoTracking()
            .FirstOrDefaultAsync(
                x => x.ProductId == productId && x.WarehouseId == warehouseId && x.CompanyId == _companyScope.CurrentCompanyId,
                cancellationToken);

        // A missing row, or one owned by another company, yields null rather than an exception.
        return entity is null ? null : EntityMappers.ToDomain(entity);
    }

    public async Task<IReadOnlyList<InventoryBalance>> ListByProductAsync(Guid productId, CancellationToken cancellationToken = default)
    {
        var entities = await _dbContext.InventoryBalances
            .AsNoTracking()
            .Where(x => x.ProductId == productId && x.CompanyId == _companyScope.CurrentCompanyId)
            .ToListAsync(cancellationToken);
        // No match gives an empty list, not null.
        return entities.Select(e => EntityMappers.ToDomain(e)).ToList();
    }

    public async Task<IReadOnlyList<InventoryBalance>> ListByWarehouseAsync(Guid warehouseId, CancellationToken cancellationToken = default)
    {
        var entities = await _dbContext.InventoryBalances
            .AsNoTracking()
            .Where(x => x.WarehouseId == warehouseId && x.CompanyId == _companyScope.CurrentCompanyId)
            .ToListAsync(cancellationToken);
        return entities.Select(e => EntityMappers.ToDomain(e)).ToList();
    }

    public async Task SaveAsync(InventoryBalance balance, CancellationToken cancellationToken = default)
    {
        var entity = EntityMappers.ToEntity(balance);
        // FindAsync looks at entities this context already tracks before querying the database.
        var existing = await _dbContext.InventoryBalances.FindAsync(new object[] { entity.Id }, cancellationToken);
        if (existing is null)
            await _dbContext.InventoryBalances.AddAsync(entity, cancellationToken);
        else
            _dbContext.Entry(existing).CurrentValues.SetValues(entity);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
