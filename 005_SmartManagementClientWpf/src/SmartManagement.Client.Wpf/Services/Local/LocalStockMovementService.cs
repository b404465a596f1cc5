/*
 * Gives the client stock movement reads, movement creation, inventory sheets, replenishment and
 * stock regularization by running the Application handlers in the same process. Every method
 * funnels into HandleAsync, which opens a DI scope for that one call and returns the handler's
 * result as is.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>Local in-process implementation of <see cref="IStockMovementService"/>.</summary>
internal sealed class LocalStockMovementService : IStockMovementService
{
    private readonly IServiceScopeFactory _scopeFactory;

    public LocalStockMovementService(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    public Task<IReadOnlyList<StockMovementListItemDto>> GetAsync(GetStockMovementsQuery query, CancellationToken cancellationToken = default)
        => HandleAsync<GetStockMovementsQuery, IReadOnlyList<StockMovementListItemDto>>(query, cancellationToken);

    public Task<StockMovementDto> CreateAsync(CreateStockMovementCommand command, CancellationToken cancellationToken = default)
        => HandleAsync<CreateStockMovementCommand, StockMovementDto>(command, cancellationToken);

    /// <summary>
    /// Only the warehouse id comes from the caller. It is wrapped into a GetInventorySheetQuery
    /// here.
    /// </summary>
    public Task<InventorySheetDto> GetInventorySheetAsync(Guid warehouseId, CancellationToken cancellationToken = default)
        => HandleAsync<GetInventorySheetQuery, InventorySheetDto>(new GetInventorySheetQuery(warehouseId), cancellationToken);

    /// <summary>
    /// Replenishment takes no input, so an empty query object is enough to select the handler.
    /// </summary>
    public Task<ReplenishmentDto> GetReplenishmentAsync(CancellationToken cancellationToken = default)
        => HandleAsync<GetReplenishmentQuery, ReplenishmentDto>(new GetReplenishmentQuery(), cancellationToken);

    public Task<StockRegularizationDto> RegularizeAsync(RegularizeStockCommand command, CancellationToken cancellationToken = default)
        => HandleAsync<RegularizeStockCommand, StockRegularizationDto>(command, cancellationToken);

    /// <summary>
    /// Resolves IHandler&lt;TInput, TResult&gt; in a fresh scope and awaits it before the scope is
    /// disposed. A missing registration surfaces as InvalidOperationException from
    /// GetRequiredService.
    /// </summary>
    private async Task<TResult> HandleAsync<TInput, TResult>(TInput input, CancellationToken cancellationToken) where TInput : class
    {
        using var scope = _scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<TInput, TResult>>();
        return await handler.HandleAsync(input, cancellationToken);
    }
}
