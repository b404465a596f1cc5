/*
 * Defines a query with no parameters for the warehouse list, and a handler that reads every
 * warehouse from the repository and maps each one to a WarehouseDto.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>Lists the warehouses.</summary>
public sealed record GetWarehousesQuery;

/// <summary>Returns every warehouse from the repository.</summary>
public sealed class GetWarehousesQueryHandler : IHandler<GetWarehousesQuery, IReadOnlyList<WarehouseDto>>
{
    private readonly IWarehouseRepository _repository;

    public GetWarehousesQueryHandler(IWarehouseRepository repository)
    {
        _repository = repository;
    }

    public async Task<IReadOnlyList<WarehouseDto>> HandleAsync(GetWarehousesQuery query, CancellationToken cancellationToken = default)
    {
        var warehouses = await _repository.ListAsync(cancellationToken);
        // ToList runs the mapping once, so enumerating the result again does not call FromEntity
        // again.
        return warehouses.Select(WarehouseDto.FromEntity).ToList();
    }
}
