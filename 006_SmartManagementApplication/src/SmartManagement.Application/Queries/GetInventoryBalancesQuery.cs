/*
 * Answers a request for the inventory balances of one product. The handler loads the balances
 * through the repository and converts each entity with InventoryBalanceDto.FromEntity.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Messaging;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

public sealed record GetInventoryBalancesQuery(Guid ProductId) : IQuery<IReadOnlyList<InventoryBalanceDto>>;

public sealed class GetInventoryBalancesQueryHandler : IHandler<GetInventoryBalancesQuery, IReadOnlyList<InventoryBalanceDto>>
{
    private readonly IInventoryBalanceRepository _repository;

    public GetInventoryBalancesQueryHandler(IInventoryBalanceRepository repository)
    {
        _repository = repository;
    }

    public async Task<IReadOnlyList<InventoryBalanceDto>> HandleAsync(GetInventoryBalancesQuery query,
        CancellationToken cancellationToken = default)
    {
        var balances = await _repository.ListByProductAsync(query.ProductId, cancellationToken);
        // ToList materializes the projection, keeping the repository's order, and returns it as an
        // IReadOnlyList.
        return balances.Select(InventoryBalanceDto.FromEntity).ToList();
    }
}
