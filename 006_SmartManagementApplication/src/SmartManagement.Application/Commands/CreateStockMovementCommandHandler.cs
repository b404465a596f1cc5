/*
 * Records a stock movement by handing the command unchanged to the stock posting repository, whose
 * result becomes the returned DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Commands;

/// <summary>Traite la saisie d'un mouvement de stock.</summary>
public sealed class CreateStockMovementCommandHandler : IHandler<CreateStockMovementCommand, StockMovementDto>
{
    private readonly IStockPostingRepository repository;

    public CreateStockMovementCommandHandler(IStockPostingRepository repository) => this.repository = repository;

    /// <summary>
    /// No checks happen here, so any validation is left to PostAsync.
    /// </summary>
    public Task<StockMovementDto> HandleAsync(CreateStockMovementCommand command, CancellationToken cancellationToken = default) =>
        repository.PostAsync(command, cancellationToken);
}
