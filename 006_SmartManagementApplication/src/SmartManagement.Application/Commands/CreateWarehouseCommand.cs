/*
 * Creates a warehouse for the current company, saves it through the repository, and returns a DTO
 * built from the new entity.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Commands;

public sealed record CreateWarehouseCommand(string Code, string Name, string Location);

public sealed class CreateWarehouseCommandHandler(IWarehouseRepository repository, ICompanyScopeProvider companyScope)
    : IHandler<CreateWarehouseCommand, WarehouseDto>
{
    private readonly IWarehouseRepository _repository = repository;
    private readonly ICompanyScopeProvider _companyScope = companyScope;

    public async Task<WarehouseDto> HandleAsync(CreateWarehouseCommand command, CancellationToken cancellationToken = default)
    {
        // The command carries no company field, so the warehouse always belongs to the company
        // that the scope provider reports.
        var warehouse = new Warehouse(_companyScope.CurrentCompanyId, command.Code, command.Name, command.Location);
        await _repository.SaveAsync(warehouse, cancellationToken);
        return WarehouseDto.FromEntity(warehouse);
    }
}
