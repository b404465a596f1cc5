/*
 * Passes each accounting query to the handler registered for that query and result type. Each call
 * resolves the handler from its own new dependency-injection scope, so scoped services last for
 * that one request only.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>Implémentation locale du service comptable ; réutilise les handlers et repositories Application/Infrastructure.</summary>
internal sealed class LocalAccountingService : IAccountingService
{
    /// <summary>
    /// The factory is kept instead of a provider so that each call can open its own scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public LocalAccountingService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<AccountingExportDto> GetExportAsync(
        GetAccountingExportQuery query,
        CancellationToken cancellationToken = default)
    {
        // The scope is disposed only after the awaited handler finishes, so its services stay
        // alive for the whole query.
        using var scope = _scopeFactory.CreateScope();
        // Throws if no handler is registered for this query and result pair.
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<GetAccountingExportQuery, AccountingExportDto>>();
        return await handler.HandleAsync(query, cancellationToken);
    }

    public async Task<VatDeductionStatementDto> GetVatDeductionsAsync(
        GetVatDeductionsQuery query,
        CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<GetVatDeductionsQuery, VatDeductionStatementDto>>();
        return await handler.HandleAsync(query, cancellationToken);
    }
}
