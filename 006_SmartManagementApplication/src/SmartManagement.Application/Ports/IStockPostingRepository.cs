/*
 * Port that posts stock movements from commands, saves documents under a given action, lists
 * movements, builds an inventory sheet per warehouse, and regularizes stock.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

/// <summary>Port de passation des mouvements de stock et des opérations de document qui les génèrent.</summary>
public interface IStockPostingRepository
{
    /// <summary>
    /// Takes a command rather than an entity and returns the posted movement as a dto.
    /// </summary>
    Task<StockMovementDto> PostAsync(CreateStockMovementCommand command, CancellationToken cancellationToken = default);

    /// <summary>
    /// The action is passed together with the document in one call.
    /// </summary>
    Task SaveDocumentAsync(CommercialDocument document, DocumentAction action, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<StockMovementListItemDto>> ListAsync(GetStockMovementsQuery query, CancellationToken cancellationToken = default);

    Task<InventorySheetDto> GetInventorySheetAsync(Guid warehouseId, CancellationToken cancellationToken = default);

    Task<StockRegularizationDto> RegularizeAsync(RegularizeStockCommand command, CancellationToken cancellationToken = default);
}
