/*
 * Wraps stock movement, inventory, replenishment and regularization operations in HTTP requests.
 * Movement lists are filtered through a query string built from the query object. Movements and
 * regularizations are created with POST, and inventory sheets and replenishment data are read with
 * GET, which can return null results.
 */
using System.Net.Http;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Services.Remote;

internal sealed class RemoteStockMovementService : IStockMovementService
{
    private readonly HttpClient _httpClient;

    public RemoteStockMovementService(HttpClient httpClient) => _httpClient = httpClient;

    public async Task<IReadOnlyList<StockMovementListItemDto>> GetAsync(
        GetStockMovementsQuery query, CancellationToken cancellationToken = default)
    {
        // Only filters that are set become parameters, joined with &. With none set, the URL ends
        // in a bare "?" and carries an empty query. For example, setting only Type gives
        // api/stock-movements?type= followed by its ToString text, and setting From and To gives
        // from=…&to=… in yyyy-MM-dd form.
        var parts = new List<string>();
        if (query.From is not null) parts.Add($"from={query.From:yyyy-MM-dd}");
        if (query.To is not null) parts.Add($"to={query.To:yyyy-MM-dd}");
        if (query.Type is not null) parts.Add($"type={query.Type}");
        return await _httpClient.GetAsync<List<StockMovementListItemDto>>(
                   $"api/stock-movements?{string.Join("&", parts)}",
                   cancellationToken);
    }

    public Task<StockMovementDto> CreateAsync(CreateStockMovementCommand command,
        CancellationToken cancellationToken = default)
        => _httpClient.PostAsync<CreateStockMovementCommand, StockMovementDto>(
            "api/stock-movements", command, cancellationToken);

    /// <summary>
    /// The warehouse id is part of the path, so each call asks for the sheet of that one warehouse.
    /// </summary>
    public Task<InventorySheetDto?> GetInventorySheetAsync(Guid warehouseId,
        CancellationToken cancellationToken = default)
        => _httpClient.GetAsync<InventorySheetDto>(
            $"api/stock-inventory/{warehouseId}", cancellationToken);

    public Task<ReplenishmentDto?> GetReplenishmentAsync(
        CancellationToken cancellationToken = default)
        => _httpClient.GetAsync<ReplenishmentDto>("api/stock-replenishment", cancellationToken);

    public Task<StockRegularizationDto?> RegularizeAsync(RegularizeStockCommand command,
        CancellationToken cancellationToken = default)
        => _httpClient.PostAsync<RegularizeStockCommand, StockRegularizationDto>(
            "api/stock-inventory/regularizations", command, cancellationToken);
}
