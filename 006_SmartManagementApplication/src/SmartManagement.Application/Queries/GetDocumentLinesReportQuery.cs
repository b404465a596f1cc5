using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>Tableau détaillé d'une liste de documents (SmartManagement 3.0, Analyse) : des lignes produit.</summary>
public sealed record GetDocumentLinesReportQuery(ReportFilter Filter, DocumentLinesReportSource Source);

/// <summary>Handler du rapport des lignes de documents.</summary>
public sealed class GetDocumentLinesReportQueryHandler
    : IHandler<GetDocumentLinesReportQuery, IReadOnlyList<DocumentLineReportRowDto>>
{
    private readonly IReportRepository _reports;

    /// <summary>Initialise le handler.</summary>
    public GetDocumentLinesReportQueryHandler(IReportRepository reports)
    {
        _reports = reports;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<DocumentLineReportRowDto>> HandleAsync(
        GetDocumentLinesReportQuery query,
        CancellationToken cancellationToken = default)
    {
        // Filter and source are passed to the repository unchanged, so any filtering or scoping
        // happens there.
        return _reports.GetDocumentLinesAsync(query.Filter, query.Source, cancellationToken);
    }
}
