/*
 * Forwards accounting queries to the server through the client's HttpClient extension helpers. The
 * export query is posted as a JSON body, while the VAT deduction query is flattened into a query
 * string.
 */
using System.Net.Http;
using System.Globalization;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

internal sealed class RemoteAccountingService : IAccountingService
{
    private readonly HttpClient _httpClient;

    public RemoteAccountingService(HttpClient httpClient) { _httpClient = httpClient; }

    public Task<AccountingExportDto> GetExportAsync(GetAccountingExportQuery query, CancellationToken cancellationToken = default)
        => _httpClient.PostAsync<GetAccountingExportQuery, AccountingExportDto>("api/accounting/export", query, cancellationToken);

    /// <summary>
    /// Prorata is formatted with the invariant culture so its decimal separator does not follow the
    /// machine's culture. For example, it is sent as 0.75 rather than 0,75.
    /// </summary>
    public Task<VatDeductionStatementDto> GetVatDeductionsAsync(GetVatDeductionsQuery query, CancellationToken cancellationToken = default)
        => _httpClient.GetAsync<VatDeductionStatementDto>(
            $"api/accounting/vat-deductions?year={query.Year}&period={query.Period}&regime={query.Regime}&prorata={query.Prorata.ToString(CultureInfo.InvariantCulture)}", cancellationToken);
}
