using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Read-only access to the audit log.</summary>
public interface IAuditService
{
    /// <summary>Entries of the period, filtered by a free text when one is given.</summary>
    Task<IReadOnlyList<AuditEntryDto>> GetAsync(DateOnly from, DateOnly to, string? text, CancellationToken cancellationToken = default);
}
