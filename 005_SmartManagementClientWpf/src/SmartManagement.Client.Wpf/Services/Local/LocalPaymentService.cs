/*
 * Exposes the open-item lookup and invoice settlement to the client by running application
 * handlers in-process. Unlike the other local services, it has no generic helper. Each method
 * opens its own dependency-injection scope, resolves its handler by exact query or command and
 * result type, and awaits it before the scope is disposed.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>IPaymentService implemented in-process &#x2014; creates a scope per call and resolves
/// handlers from the shared container. No EF / domain reference.</summary>
internal sealed class LocalPaymentService : IPaymentService
{
    private readonly IServiceScopeFactory _scopeFactory;

    public LocalPaymentService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<IReadOnlyList<OpenItemDto>> GetOpenItemsAsync(Guid thirdId, CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<GetOpenItemsQuery, IReadOnlyList<OpenItemDto>>>();
        return await handler.HandleAsync(new GetOpenItemsQuery(thirdId), cancellationToken);
    }

    public async Task<PaymentDto> SettleAsync(SettleInvoicesCommand command, CancellationToken cancellationToken = default)
    {
        // The command object is forwarded as given, and the scope stays open until the awaited
        // settlement finishes.
        using var scope = _scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<SettleInvoicesCommand, PaymentDto>>();
        return await handler.HandleAsync(command, cancellationToken);
    }
}
