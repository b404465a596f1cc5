/*
 * Answers the invoice report query by passing its filter and scope to the report repository. The
 * handler keeps only the injected repository and adds no filtering, sorting or mapping of its own.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>Consolidado de facturación del rango filtrado, según el <see cref="Scope"/>.</summary>
public sealed record GetInvoicesReportQuery(ReportFilter Filter, InvoicesReportScope Scope);

public sealed class GetInvoicesReportQueryHandler : IHandler<GetInvoicesReportQuery, IReadOnlyList<InvoiceReportRowDto>>
{
    private readonly IReportRepository _reports;
    public GetInvoicesReportQueryHandler(IReportRepository reports) => _reports = reports;

    /// <summary>
    /// The repository's task is returned without awaiting, so its rows and any exception reach the
    /// caller unchanged.
    /// </summary>
    public Task<IReadOnlyList<InvoiceReportRowDto>> HandleAsync(GetInvoicesReportQuery query, CancellationToken cancellationToken = default)
        => _reports.GetInvoicesAsync(query.Filter, query.Scope, cancellationToken);
}
