/*
 * Provides counter-sale lookups and records counter sales through one generic HandleAsync.
 * HandleAsync resolves IHandler<TInput, TResult> in a new DI scope for each call. Lookups build an
 * empty query, and recording forwards the caller's command unchanged.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

internal sealed class LocalCounterService(IServiceScopeFactory scopeFactory) : ICounterService
{
    public Task<CounterLookupsDto> GetLookupsAsync(CancellationToken cancellationToken = default) =>
        HandleAsync<GetCounterLookupsQuery, CounterLookupsDto>(new GetCounterLookupsQuery(), cancellationToken);

    public Task<CounterSaleDto> RecordSaleAsync(RecordCounterSaleCommand command, CancellationToken cancellationToken = default) =>
        HandleAsync<RecordCounterSaleCommand, CounterSaleDto>(command, cancellationToken);

    /// <summary>
    /// GetRequiredService throws when no handler is registered for the exact input and result type
    /// pair. The scope is disposed only after the awaited handler completes.
    /// </summary>
    private async Task<TResult> HandleAsync<TInput, TResult>(TInput input, CancellationToken cancellationToken)
        where TInput : class
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<TInput, TResult>>();
        return await handler.HandleAsync(input, cancellationToken);
    }
}
