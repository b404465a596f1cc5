/*
 * Bulk-import port for thirds: load existing records of one type that match the given keys, then
 * save a batch.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Ports;

public interface IThirdImportRepository
{
    Task<ThirdImportSnapshot> LoadAsync(ThirdType type, IReadOnlyCollection<string> keys, CancellationToken cancellationToken = default);

    Task SaveAsync(ThirdImportBatch batch, CancellationToken cancellationToken = default);
}
