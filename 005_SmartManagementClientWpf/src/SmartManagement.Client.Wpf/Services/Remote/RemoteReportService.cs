/*
 * Fetches report rows and report filter lookups from the server. Each report query object is sent
 * as a POST body to its own api/reports route, and the row list comes back. Lookups and the
 * product and third searches use GET with their values in the query string. The two searches call
 * the api/products and api/thirds search routes rather than api/reports.
 */
using System.Net.Http;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

internal sealed class RemoteReportService : IReportService
{
    private readonly HttpClient _httpClient;

    public RemoteReportService(HttpClient httpClient) => _httpClient = httpClient;

    /// <summary>
    /// Awaiting turns the Task&lt;List&lt;T&gt;&gt; into an IReadOnlyList&lt;T&gt; result, and
    /// every list-returning report method repeats this pattern.
    /// </summary>
    public async Task<IReadOnlyList<DocumentLineReportRowDto>> GetDocumentLinesAsync(
        GetDocumentLinesReportQuery query, CancellationToken cancellationToken = default)
        => await _httpClient.PostAsync<GetDocumentLinesReportQuery, List<DocumentLineReportRowDto>>(
               "api/reports/lines", query, cancellationToken);

    public async Task<IReadOnlyList<InvoiceReportRowDto>> GetInvoicesAsync(
        GetInvoicesReportQuery query, CancellationToken cancellationToken = default)
        => await _httpClient.PostAsync<GetInvoicesReportQuery, List<InvoiceReportRowDto>>(
               "api/reports/invoices", query, cancellationToken);

    public async Task<IReadOnlyList<PaymentReportRowDto>> GetPaymentsAsync(
        GetPaymentsReportQuery query, CancellationToken cancellationToken = default)
        => await _httpClient.PostAsync<GetPaymentsReportQuery, List<PaymentReportRowDto>>(
               "api/reports/payments", query, cancellationToken);

    public async Task<IReadOnlyList<CommissionReportRowDto>> GetCommissionsAsync(
        GetCommissionsReportQuery query, CancellationToken cancellationToken = default)
        => await _httpClient.PostAsync<GetCommissionsReportQuery, List<CommissionReportRowDto>>(
               "api/reports/commissions", query, cancellationToken);

    public async Task<IReadOnlyList<OrderBacklogRowDto>> GetOrderBacklogAsync(
        GetOrderBacklogQuery query, CancellationToken cancellationToken = default)
        => await _httpClient.PostAsync<GetOrderBacklogQuery, List<OrderBacklogRowDto>>(
               "api/reports/order-backlog", query, cancellationToken);

    /// <summary>
    /// Unlike the product and third lookups, the possibly null result is passed to the caller as
    /// declared.
    /// </summary>
    public Task<ReportLookupsDto?> GetLookupsAsync(
        CancellationToken cancellationToken = default)
        => _httpClient.GetAsync<ReportLookupsDto>("api/reports/lookups", cancellationToken);

    public async Task<IReadOnlyList<DocumentProductDto>> SearchProductsAsync(
        SearchProductsQuery query, CancellationToken cancellationToken = default)
        => await _httpClient.GetAsync<List<DocumentProductDto>>(
               $"api/products/search?search={Uri.EscapeDataString(query.Search ?? string.Empty)}" +
               $"&id={query.Id}",
               cancellationToken);

    public async Task<IReadOnlyList<DocumentThirdDto>> SearchThirdsAsync(
        SearchThirdsQuery query, CancellationToken cancellationToken = default)
        => await _httpClient.GetAsync<List<DocumentThirdDto>>(
               $"api/thirds/search?type={query.Type}" +
               $"&search={Uri.EscapeDataString(query.Search ?? string.Empty)}&id={query.Id}",
               cancellationToken);
}
