/*
 * Declares two read-only dashboard queries: the main figures take no parameter, and the charts
 * take a GetDashboardChartsQuery; both accept cancellation.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Read-only dashboard figures.</summary>
public interface IDashboardService
{
    Task<DashboardDto> GetAsync(CancellationToken cancellationToken = default);

    Task<DashboardChartsDto> GetChartsAsync(GetDashboardChartsQuery query, CancellationToken cancellationToken = default);
}
