/*
 * Reads dashboard data from the server: the summary comes from a plain GET, while chart data is
 * requested with a POST.
 */
using System.Net.Http;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

/// <summary>
/// <see cref="IDashboardService"/> consommé depuis une instance distante.
/// </summary>
internal sealed class RemoteDashboardService(HttpClient httpClient) : IDashboardService
{
    public Task<DashboardDto> GetAsync(CancellationToken cancellationToken = default)
        => httpClient.GetAsync<DashboardDto>("api/dashboard", cancellationToken);

    /// <summary>
    /// The query is sent as the request body rather than in the URL, so none of its fields needs
    /// query-string encoding.
    /// </summary>
    public Task<DashboardChartsDto> GetChartsAsync(GetDashboardChartsQuery query, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<GetDashboardChartsQuery, DashboardChartsDto>("api/dashboard/charts", query, cancellationToken);
}
