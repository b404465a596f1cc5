/*
 * Persistence port for thirds: get, list all or by type, save, read usage, and delete.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Ports;

public interface IThirdRepository
{
    /// <summary>
    /// The result is nullable for ids with no match.
    /// </summary>
    Task<Third?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Third>> ListAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Third>> ListByTypeAsync(ThirdType type, CancellationToken cancellationToken = default);
    Task SaveAsync(Third third, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the usage summary for one third; DeleteAsync returns no success flag, unlike the
    /// TryDeleteAsync of payment terms.
    /// </summary>
    Task<ThirdUsageDto> GetUsageAsync(Guid id, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
