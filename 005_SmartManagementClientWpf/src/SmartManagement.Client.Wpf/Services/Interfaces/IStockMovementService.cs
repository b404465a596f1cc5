using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the stock use cases.</summary>
public interface IStockMovementService
{
    Task<IReadOnlyList<StockMovementListItemDto>> GetAsync(GetStockMovementsQuery query, CancellationToken cancellationToken = default);

    Task<StockMovementDto> CreateAsync(CreateStockMovementCommand command, CancellationToken cancellationToken = default);

    /// <summary>Stock taking of a warehouse, compared to the theoretical stock.</summary>
    Task<InventorySheetDto> GetInventorySheetAsync(Guid warehouseId, CancellationToken cancellationToken = default);

    /// <summary>Replenishment proposal.</summary>
    Task<ReplenishmentDto> GetReplenishmentAsync(CancellationToken cancellationToken = default);

    /// <summary>Validates a stock-taking sheet and derives the adjustments.</summary>
    Task<StockRegularizationDto> RegularizeAsync(RegularizeStockCommand command, CancellationToken cancellationToken = default);
}
