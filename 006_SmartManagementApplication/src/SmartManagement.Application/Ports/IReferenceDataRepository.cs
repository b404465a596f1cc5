/*
 * Port for reference data entries grouped by a type string: list, get, check a code, save, and
 * delete.
 */
using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Ports;

public interface IReferenceDataRepository
{
    Task<IReadOnlyList<ReferenceDataItemDto>> ListAsync(string type, CancellationToken cancellationToken = default);
    Task<ReferenceDataItemDto?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Checks whether a code is already used within a type; exceptId leaves one entry out, such as
    /// the one being edited.
    /// </summary>
    Task<bool> CodeExistsAsync(string type, string code, Guid? exceptId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the saved item as a dto.
    /// </summary>
    Task<ReferenceDataItemDto> SaveAsync(ReferenceDataItemDto item, CancellationToken cancellationToken = default);
    Task<bool> TryDeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
