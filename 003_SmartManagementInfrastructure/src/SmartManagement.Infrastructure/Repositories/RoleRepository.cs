/*
 * Loads and stores Role aggregates through EF Core, keeping permission names as separate rows
 * keyed by role id. Reads filter roles by the scope provider's current company id and fetch
 * permissions with a second query per role. Saving replaces a role's permission rows wholesale and
 * commits everything in one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

/// <summary>
/// Role repository backed by EF Core.
/// </summary>
public sealed class RoleRepository : IRoleRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;

    public RoleRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    /// <summary>
    /// Returns null when no role with that id belongs to the current company, so roles of other
    /// companies appear absent.
    /// </summary>
    public async Task<Role?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entity = await _context.Roles
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId, cancellationToken);

        if (entity is null)
        {
            return null;
        }

        var permissions = await _context.Set<PermissionEntity>()
            .AsNoTracking()
            .Where(p => p.RoleId == entity.Id)
            .Select(p => p.Name)
            .ToListAsync(cancellationToken);

        return EntityMappers.ToDomain(entity, permissions);
    }

    public async Task<IReadOnlyList<Role>> ListAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _context.Roles
            .AsNoTracking()
            .Where(x => x.CompanyId == _companyScope.CurrentCompanyId)
            .ToListAsync(cancellationToken);

        var result = new List<Role>();

        // Each role costs one extra permission query, so three roles mean four database round
        // trips in total.
        foreach (var entity in entities)
        {
            var permissions = await _context.Set<PermissionEntity>()
                .AsNoTracking()
                .Where(p => p.RoleId == entity.Id)
                .Select(p => p.Name)
                .ToListAsync(cancellationToken);

            result.Add(EntityMappers.ToDomain(entity, permissions));
        }

        return result;
    }

    public async Task SaveAsync(Role role, CancellationToken cancellationToken = default)
    {
        var entity = EntityMappers.ToEntity(role);

        var exists = await _context.Roles
            .AsNoTracking()
            .AnyAsync(x => x.Id == entity.Id, cancellationToken);

        // Update marks every column of the mapped entity as modified, while Add queues an insert
        // for a new id.
        if (exists)
        {
            _context.Roles.Update(entity);
        }
        else
        {
            await _context.Roles.AddAsync(entity, cancellationToken);
        }

        // This query is not run here; RemoveRange enumerates it, loading the stored permission
        // rows and marking each deleted before the replacements are queued.
        var permissionEntities = _context.Set<PermissionEntity>()
            .Where(p => p.RoleId == entity.Id);

        _context.Set<PermissionEntity>().RemoveRange(permissionEntities);

        var newPermissions = role.Permissions
            .Select(p => new PermissionEntity
            {
                RoleId = role.Id,
                Name = p.Name
            });

        await _context.Set<PermissionEntity>().AddRangeAsync(newPermissions, cancellationToken);

        // The role write, the permission deletions and the inserts are all sent by this single
        // call.
        await _context.SaveChangesAsync(cancellationToken);
    }
}
