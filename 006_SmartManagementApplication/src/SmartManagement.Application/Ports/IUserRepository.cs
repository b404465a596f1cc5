/*
 * Port for reading and saving User entities, one by id, all as a list, or one at a time.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IUserRepository
{
    Task<User> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<User>> ListAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(User user, CancellationToken cancellationToken = default);
}
