/*
 * Persistence port for roles: fetch one by id (nullable when absent), list them all, and save a
 * role.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IRoleRepository
{
    Task<Role?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Role>> ListAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(Role role, CancellationToken cancellationToken = default);
}
