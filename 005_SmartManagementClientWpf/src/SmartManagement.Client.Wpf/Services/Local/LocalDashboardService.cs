/*
 * Loads the dashboard summary and the chart data, each in its own DI scope and through its own
 * query handler. The summary builds an empty GetDashboardQuery, while charts forward the caller's
 * GetDashboardChartsQuery unchanged. The two calls share no scope.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>
/// Dashboard: lectura pura de la base local, sin renovación de sesión
/// porque no mutan estado.
/// </summary>
internal sealed class LocalDashboardService(IServiceScopeFactory scopeFactory) : IDashboardService
{
    public async Task<DashboardDto> GetAsync(CancellationToken cancellationToken = default)
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<GetDashboardQuery, DashboardDto>>();
        return await handler.HandleAsync(new GetDashboardQuery(), cancellationToken);
    }

    /// <summary>
    /// The caller's query is passed on as is, so any filter it holds reaches the handler unchanged.
    /// </summary>
    public async Task<DashboardChartsDto> GetChartsAsync(GetDashboardChartsQuery query, CancellationToken cancellationToken = default)
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<GetDashboardChartsQuery, DashboardChartsDto>>();
        return await handler.HandleAsync(query, cancellationToken);
    }
}
