/*
 * Read port that lists replenishment candidate lines and suppliers as lookup items.
 */
using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Ports;

public interface IReplenishmentRepository
{
    Task<IReadOnlyList<ReplenishmentLineDto>> ListCandidatesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LookupItemDto>> ListSuppliersAsync(CancellationToken cancellationToken = default);
}
