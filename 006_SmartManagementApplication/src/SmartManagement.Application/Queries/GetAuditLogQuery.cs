using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Queries;

/// <summary>Reads the global change history over an inclusive period (newest first).</summary>
/// <param name="From">First day included.</param>
/// <param name="To">Last day included.</param>
/// <param name="Text">Free-text filter across the recorded columns (case-insensitive); <see langword="null" /> for none.</param>
public sealed record GetAuditLogQuery(DateOnly From, DateOnly To, string? Text = null);

/// <summary>Handler for <see cref="GetAuditLogQuery" />.</summary>
public sealed class GetAuditLogQueryHandler(IAuditRepository audit) : IHandler<GetAuditLogQuery, IReadOnlyList<AuditEntryDto>>
{
    /// <summary>Returns the newest entries of the period, capped so the view stays navigable.</summary>
    public Task<IReadOnlyList<AuditEntryDto>> HandleAsync(GetAuditLogQuery query, CancellationToken cancellationToken = default)
    {
        if (query.To < query.From)
        {
            throw new DomainException("La fin de la période doit suivre son début.");
        }

        return audit.ListAsync(query.From, query.To, query.Text, MaxEntries, cancellationToken);
    }

    private const int MaxEntries = 2000;
}
