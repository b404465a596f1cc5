/*
 * Persistence port for numbering policies: fetch by id or by numbering type, list, and save.
 */
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Ports;

public interface INumberingPolicyRepository
{
    Task<NumberingPolicy?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so callers must handle a type that has no policy.
    /// </summary>
    Task<NumberingPolicy?> GetByDocumentTypeAsync(NumberingType documentType, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<NumberingPolicy>> ListAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(NumberingPolicy policy, CancellationToken cancellationToken = default);
}
