/*
 * Reads and writes stock movements through the EF Core context, converting between persistence
 * entities and domain objects with EntityMappers. Reads are untracked and limited to the company
 * the scope provider reports; saving inserts or updates by id and commits straight away.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Mapping;

namespace SmartManagement.Infrastructure.Repositories;

/// <summary>
/// StockMovement repository backed by EF Core.
/// </summary>
internal sealed class StockMovementRepository : IStockMovementRepository
{
    private readonly SmartManagementDbContext _dbContext;
    private readonly ICompanyScopeProvider _companyScope;

    public StockMovementRepository(
        SmartManagementDbContext dbContext,
        ICompanyScopeProvider companyScope)
    {
        _dbContext = dbContext;
        _companyScope = companyScope;
    }

    public async Task<StockMovement?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entity = await _dbContext.StockMovements
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId, cancellationToken);

        return entity is null ? null : EntityMappers.ToDomain(entity);
    }

    public async Task<IReadOnlyList<StockMovement>> ListAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _dbContext.StockMovements
            .AsNoTracking()
            .Where(x => x.CompanyId == _companyScope.CurrentCompanyId)
            .OrderByDescending(x => x.Date)
            .ToListAsync(cancellationToken);

        return entities.Select(e => EntityMappers.ToDomain(e)).ToList();
    }

    public async Task SaveAsync(StockMovement movement, CancellationToken cancellationToken = default)
    {
        var entity = EntityMappers.ToEntity(movement);

        // FindAsync checks entities the context already tracks before querying the database.
        var existing = await _dbContext.StockMovements
            .FindAsync([entity.Id], cancellationToken);

        if (existing is null)
        {
            await _dbContext.StockMovements.AddAsync(entity, cancellationToken);
        }
        else
        {
            // Copies the mapped values onto the tracked row, so only properties that differ are
            // marked modified.
            _dbContext.Entry(existing).CurrentValues.SetValues(entity);
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
