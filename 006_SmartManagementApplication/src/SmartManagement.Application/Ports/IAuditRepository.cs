/*
 * Port that appends audit entries one at a time and lists them by date range with an optional text
 * filter.
 */
using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Ports;

public interface IAuditRepository
{
    Task AddAsync(AuditEntryDto entry, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AuditEntryDto>> ListAsync(DateOnly from, DateOnly to, string? text, int take, CancellationToken cancellationToken = default);
}
