/*
 * Returns the order backlog rows for the filtered range by handing the filter to the report
 * repository.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>Backlog de pedidos en el rango filtrado.</summary>
public sealed record GetOrderBacklogQuery(ReportFilter Filter);

public sealed class GetOrderBacklogQueryHandler : IHandler<GetOrderBacklogQuery, IReadOnlyList<OrderBacklogRowDto>>
{
    private readonly IReportRepository _reports;
    public GetOrderBacklogQueryHandler(IReportRepository reports) => _reports = reports;

    /// <summary>
    /// includeDrafts is fixed to false, so draft orders never appear in this query's results, and
    /// the query record offers no way to include them.
    /// </summary>
    public Task<IReadOnlyList<OrderBacklogRowDto>> HandleAsync(GetOrderBacklogQuery query, CancellationToken cancellationToken = default)
        => _reports.GetOrderBacklogAsync(query.Filter, includeDrafts: false, cancellationToken);
}
