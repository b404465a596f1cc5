/*
 * Reads audit log entries in a new DI scope by passing the date range and the optional text filter
 * to the GetAuditLogQuery handler. It only reads and writes nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>
/// Consulta del registro de operaciones: solo lectura.
/// </summary>
internal sealed class LocalAuditService(IServiceScopeFactory scopeFactory) : IAuditService
{
    public async Task<IReadOnlyList<AuditEntryDto>> GetAsync(
        DateOnly from, DateOnly to, string? text, CancellationToken cancellationToken = default)
    {
        // The scope lives until the awaited handler returns, so scoped dependencies stay valid for
        // the whole query.
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<GetAuditLogQuery, IReadOnlyList<AuditEntryDto>>>();
        return await handler.HandleAsync(new GetAuditLogQuery(from, to, text), cancellationToken);
    }
}
