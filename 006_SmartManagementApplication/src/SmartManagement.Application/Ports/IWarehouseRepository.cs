/*
 * Port for warehouse persistence: fetch, list and save warehouses, check whether a code is already
 * taken, and attempt deletion.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IWarehouseRepository
{
    Task<Warehouse> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Warehouse>> ListAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(Warehouse warehouse, CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable exceptId gives an id to leave out of the check; passing null leaves none out.
    /// </summary>
    Task<bool> CodeExistsAsync(string code, Guid? exceptId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The outcome comes back as a bool, which callers need to check.
    /// </summary>
    Task<bool> TryDeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
