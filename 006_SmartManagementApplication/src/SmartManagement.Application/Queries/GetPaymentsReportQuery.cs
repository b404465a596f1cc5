using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Requete de consultation des reglements clients/fournisseurs, filtree.
/// </summary>
/// <param name="Filter">Filtres date, tiers et montant.</param>
public sealed record GetPaymentsReportQuery(ReportFilter Filter);

/// <summary>
/// Handler de la requete GetPaymentsReportQuery, delegue au port IReportRepository.
/// </summary>
public sealed class GetPaymentsReportQueryHandler : IHandler<GetPaymentsReportQuery, IReadOnlyList<PaymentReportRowDto>>
{
    private readonly IReportRepository _reports;

    /// <summary>
    /// Initialise une nouvelle instance de <see cref="GetPaymentsReportQueryHandler"/>.
    /// </summary>
    public GetPaymentsReportQueryHandler(IReportRepository reports)
    {
        _reports = reports;
    }

    /// <summary>
    /// Retourne les reglements filtres.
    /// </summary>
    public Task<IReadOnlyList<PaymentReportRowDto>> HandleAsync(GetPaymentsReportQuery query, CancellationToken cancellationToken = default) =>
        _reports.GetPaymentsAsync(query.Filter, cancellationToken);
}
