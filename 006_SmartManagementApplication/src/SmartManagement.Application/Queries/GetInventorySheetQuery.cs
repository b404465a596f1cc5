using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Queries;

/// <summary>Fiche d'inventaire imprimable d'un emplacement.</summary>
/// <param name="WarehouseId">Emplacement inventorié, non vide.</param>
public sealed record GetInventorySheetQuery(Guid WarehouseId);

/// <summary>Fiche d'inventaire de l'emplacement demandé.</summary>
public sealed class GetInventorySheetQueryHandler : IHandler<GetInventorySheetQuery, InventorySheetDto>
{
    private readonly IStockPostingRepository _repository;

    /// <summary>Initialise le handler de fiche d'inventaire.</summary>
    public GetInventorySheetQueryHandler(IStockPostingRepository repository)
    {
        _repository = repository;
    }

    /// <inheritdoc />
    public Task<InventorySheetDto> HandleAsync(GetInventorySheetQuery query, CancellationToken cancellationToken = default)
    {
        // This method is not async, so the DomainException is thrown directly by HandleAsync
        // rather than through the returned task. An empty warehouse id never reaches the
        // repository.
        if (query.WarehouseId == Guid.Empty)
        {
            throw new DomainException("Choisissez l'entrepôt de l'inventaire.");
        }

        return _repository.GetInventorySheetAsync(query.WarehouseId, cancellationToken);
    }
}
