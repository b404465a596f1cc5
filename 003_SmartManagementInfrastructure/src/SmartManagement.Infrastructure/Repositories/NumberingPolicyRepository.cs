/*
 * Reads and writes numbering policies through the EF Core context, converting between database
 * rows and domain objects with EntityMappers. The document-type lookup and the list are limited to
 * the company that the scope provider reports at query time. SaveAsync chooses insert or update by
 * probing the table for the policy's id, then commits at once, so each call is its own save.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure.Mapping;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class NumberingPolicyRepository : INumberingPolicyRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;

    public NumberingPolicyRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    public async Task<NumberingPolicy?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // This is a no-tracking read, so the converted policy is not attached to the context.
        // Later edits to it reach the database only through SaveAsync.
        var entity = await _context.NumberingPolicies.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        return entity == null ? null : EntityMappers.ToDomain(entity);
    }

    public async Task<NumberingPolicy?> GetByDocumentTypeAsync(NumberingType documentType, CancellationToken cancellationToken = default)
    {
        var entity = await _context.NumberingPolicies.AsNoTracking()
            .FirstOrDefaultAsync(
                x => x.CompanyId == _companyScope.CurrentCompanyId && x.DocumentType == (int)documentType,
                cancellationToken);

        return entity == null ? null : EntityMappers.ToDomain(entity);
    }

    public async Task<IReadOnlyList<NumberingPolicy>> ListAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _context.NumberingPolicies.AsNoTracking()
            .Where(x => x.CompanyId == _companyScope.CurrentCompanyId)
            .ToListAsync(cancellationToken);

        var list = new List<NumberingPolicy>();
        list.AddRange(entities.Select(x => EntityMappers.ToDomain(x)));
        return list;
    }

    public async Task SaveAsync(NumberingPolicy policy, CancellationToken cancellationToken = default)
    {
        var entity = EntityMappers.ToEntity(policy);

        // If the id exists, Update marks every mapped column as modified, so the whole stored row
        // is overwritten with the policy's current state. An unknown id is inserted instead.
        var exists = await _context.NumberingPolicies.AsNoTracking().AnyAsync(x => x.Id == entity.Id, cancellationToken);
        if (exists)
        {
            _context.NumberingPolicies.Update(entity);
        }
        else
        {
            await _context.NumberingPolicies.AddAsync(entity, cancellationToken);
        }

        // This commits immediately. Any other pending changes on the same context instance are
        // saved in this call as well.
        await _context.SaveChangesAsync(cancellationToken);
    }
}
