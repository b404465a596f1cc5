/*
 * Maps users between the domain and the database: reads one by id, lists the current company's
 * users, and saves by inserting or updating.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Mapping;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class UserRepository : IUserRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;
    public UserRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope) { _context = context; _companyScope = companyScope; }
    /// <summary>
    /// Looks up by id alone, untracked, and returns null when no row matches.
    /// </summary>
    public async Task<User?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) => (await _context.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken))?.ToDomain();
    public async Task<IReadOnlyList<User>> ListAsync(CancellationToken cancellationToken = default) { var rows = await _context.Users.AsNoTracking().Where(x => x.CompanyId == _companyScope.CurrentCompanyId).ToListAsync(cancellationToken); var result = new List<User>(); result.AddRange(rows.Select(x => x.ToDomain())); return result; }
    /// <summary>
    /// The existence check is untracked, so Update attaches the mapped entity and marks it modified
    /// in full rather than copying values onto a loaded row.
    /// </summary>
    public async Task SaveAsync(User user, CancellationToken cancellationToken = default) { var entity = user.ToEntity(); if (await _context.Users.AsNoTracking().AnyAsync(x => x.Id == entity.Id, cancellationToken)) _context.Users.Update(entity); else await _context.Users.AddAsync(entity, cancellationToken); await _context.SaveChangesAsync(cancellationToken); }
}
