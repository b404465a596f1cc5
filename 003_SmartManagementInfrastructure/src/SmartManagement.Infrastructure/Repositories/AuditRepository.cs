using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

/// <summary>
/// EF Core implementation of <see cref="IAuditRepository"/>. The log is append-only: entries are
/// added through the shared context, listed no-tracking and newest-first. Nothing here updates or
/// deletes an entry. Read/written via the scoped DbContext and retains no entity (ADR-020).
/// </summary>
public sealed class AuditRepository : IAuditRepository
{
    private SmartManagementDbContext _context;
    private ICompanyScopeProvider _companyScope;

    /// <summary>
    /// Builds the repository around the shared context.
    /// </summary>
    /// <param name="context">The shared database context (scoped lifetime).</param>
    /// <param name="companyScope">The seam exposing the current company id, stamped on new entries
    /// and used to filter the list.</param>
    public AuditRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    /// <inheritdoc />
    public async Task AddAsync(AuditEntryDto entry, CancellationToken cancellationToken = default)
    {
        // The company id comes from the scope provider, never from the DTO.
        _context.AuditEntries.Add(new AuditEntryEntity
        {
            Id = entry.Id,
            CompanyId = _companyScope.CurrentCompanyId,
            OccurredAt = entry.OccurredAt,
            UserName = Truncate(entry.UserName, 100),
            Operation = Truncate(entry.Operation, 100),
            Action = Truncate(entry.Action, 50),
            EntityId = entry.EntityId,
            Reference = Truncate(entry.Reference, 200),
        });
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuditEntryDto>> ListAsync(
        DateOnly from,
        DateOnly to,
        string? text,
        int take,
        CancellationToken cancellationToken = default)
    {
        DateTime start = from.ToDateTime(TimeOnly.MinValue);
        // The end bound is midnight after the last day and is compared with <, so the whole "to"
        // day is included: a "to" of the 5th gives an end of midnight starting the 6th.
        DateTime end = to.AddDays(1).ToDateTime(TimeOnly.MinValue);

        IQueryable<AuditEntryEntity> query = _context.AuditEntries.AsNoTracking()
            .Where(entry => entry.CompanyId == _companyScope.CurrentCompanyId &&
                            entry.OccurredAt >= start && entry.OccurredAt < end);

        // A null or whitespace-only text applies no search filter.
        string? search = text?.Trim();
        if (search is { Length: > 0 })
        {
            // Translates to a LIKE in SQL Server.
            query = query.Where(entry =>
                entry.UserName.Contains(search) ||
                entry.Operation.Contains(search) ||
                (entry.Reference != null && entry.Reference.Contains(search)));
        }

        // Ordering comes before Take, so the limit keeps the newest entries rather than an
        // arbitrary subset.
        return await query
            .OrderByDescending(entry => entry.OccurredAt)
            .Take(take)
            .Select(entry => new AuditEntryDto(
                entry.Id, entry.OccurredAt, entry.UserName, entry.Operation, entry.Action,
                entry.EntityId, entry.Reference))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Null and empty values pass through unchanged. Longer values keep only the first "length"
    /// characters, so a 120-character user name is stored as its first 100.
    /// </summary>
    private static string? Truncate(string? value, int length) =>
        value is { Length: > 0 } && value.Length > length ? value[..length] : value;
}
