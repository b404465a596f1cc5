/*
 * Declares read-only reporting calls. Each report takes its own query object and returns a list of
 * row DTOs. Alongside them sit lookups and product and third-party searches that return
 * document-level DTOs.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the reporting query use cases.</summary>
public interface IReportService
{
    /// <summary>Sales-analysis report: one row per commercial-document line.</summary>
    Task<IReadOnlyList<DocumentLineReportRowDto>> GetDocumentLinesAsync(GetDocumentLinesReportQuery query, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InvoiceReportRowDto>> GetInvoicesAsync(GetInvoicesReportQuery query, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PaymentReportRowDto>> GetPaymentsAsync(GetPaymentsReportQuery query, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CommissionReportRowDto>> GetCommissionsAsync(GetCommissionsReportQuery query, CancellationToken cancellationToken = default);

    /// <summary>Order-book report.</summary>
    Task<IReadOnlyList<OrderBacklogRowDto>> GetOrderBacklogAsync(GetOrderBacklogQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no query and returns one ReportLookupsDto.
    /// </summary>
    Task<ReportLookupsDto> GetLookupsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reuses DocumentProductDto rather than a report-specific type.
    /// </summary>
    Task<IReadOnlyList<DocumentProductDto>> SearchProductsAsync(SearchProductsQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reuses DocumentThirdDto in the same way.
    /// </summary>
    Task<IReadOnlyList<DocumentThirdDto>> SearchThirdsAsync(SearchThirdsQuery query, CancellationToken cancellationToken = default);
}
