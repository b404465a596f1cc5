/*
 * Fetches audit log entries for a date range and a text filter with a single GET request.
 */
using System.Net.Http;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

internal sealed class RemoteAuditService : IAuditService
{
    private readonly HttpClient _httpClient;

    public RemoteAuditService(HttpClient httpClient) { _httpClient = httpClient; }

    /// <summary>
    /// Both dates are sent as yyyy-MM-dd. A null text is sent as an empty value, and the text is
    /// escaped so spaces or ampersands cannot split the query string.
    /// </summary>
    public async Task<IReadOnlyList<AuditEntryDto>> GetAsync(DateOnly from, DateOnly to, string text, CancellationToken cancellationToken = default)
        => await _httpClient.GetAsync<List<AuditEntryDto>>(
            $"api/audit?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}&text={Uri.EscapeDataString(text ?? string.Empty)}", cancellationToken);
}
