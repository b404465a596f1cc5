/*
 * Answers a parameterless report-lookups query by wrapping the user list from the lookup
 * repository in a ReportLookupsDto. The query record carries no data and only selects this
 * handler.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

public sealed record GetReportLookupsQuery;

public sealed class GetReportLookupsQueryHandler : IHandler<GetReportLookupsQuery, ReportLookupsDto>
{
    private readonly ILookupRepository _lookups;

    public GetReportLookupsQueryHandler(ILookupRepository lookups) => _lookups = lookups;

    public async Task<ReportLookupsDto> HandleAsync(GetReportLookupsQuery query, CancellationToken cancellationToken = default)
        => new(await _lookups.ListUsersAsync(cancellationToken));
}
