using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;

namespace SmartManagement.Application.Ports;

/// <summary>
/// Extractions à plat pour les 4 états surface de la catégorie Reporting; chaque
/// méthode porte en filtre le périmètre scellé de la société résolu par le
/// provider scopé, jamais un argument extérieur. Port consommé par les handlers
/// du namespace Application/Queries/Reporting.
/// </summary>
public interface IReportRepository
{
    Task<IReadOnlyList<DocumentLineReportRowDto>> GetDocumentLinesAsync(ReportFilter filter, DocumentLinesReportSource source, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<InvoiceReportRowDto>> GetInvoicesAsync(ReportFilter filter, InvoicesReportScope scope, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PaymentReportRowDto>> GetPaymentsAsync(ReportFilter filter, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OrderBacklogRowDto>> GetOrderBacklogAsync(ReportFilter filter, bool includeDrafts, CancellationToken cancellationToken = default);
}
