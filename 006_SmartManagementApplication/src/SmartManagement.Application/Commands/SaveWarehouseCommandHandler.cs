/*
 * Loads or builds a warehouse inside the session's company, applies the request through the
 * entity, checks the resulting code for uniqueness, then saves and maps it to a DTO. The
 * uniqueness check runs after the entity is built or updated, so it sees the code as the entity
 * holds it.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Creates or updates a <see cref="Warehouse"/>. The company always comes from the session;
/// a warehouse of another company is treated as missing, and code uniqueness goes through
/// <see cref="IWarehouseRepository"/>.
/// </summary>
public sealed class SaveWarehouseCommandHandler : IHandler<SaveWarehouseCommand, WarehouseDto>
{
    private readonly IWarehouseRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public SaveWarehouseCommandHandler(IWarehouseRepository repository, ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _companyScope = companyScope;
    }

    public async Task<WarehouseDto> HandleAsync(SaveWarehouseCommand command, CancellationToken cancellationToken = default)
    {
        Warehouse warehouse;
        if (command.Id is {} id)
        {
            var existing = await _repository.GetByIdAsync(id, cancellationToken)
                ?? throw new DomainException("The warehouse does not exist.");
            // A warehouse of another company gets the same message as a missing one, so the caller
            // cannot tell the two cases apart.
            if (existing.CompanyId != _companyScope.CurrentCompanyId)
                throw new DomainException("The warehouse does not exist.");
            existing.Update(command.Code, command.Name, command.Location);
            warehouse = existing;
        }
        else
        {
            warehouse = new Warehouse(_companyScope.CurrentCompanyId, command.Code, command.Name, command.Location);
        }

        // The warehouse's own id is passed along with its code. If this check fails, Update has
        // already run on the loaded entity, but SaveAsync is never reached.
        if (await _repository.CodeExistsAsync(warehouse.Code, warehouse.Id, cancellationToken))
            throw new DomainException($"The warehouse code '{warehouse.Code}' is already used.");

        await _repository.SaveAsync(warehouse, cancellationToken);
        return WarehouseDto.FromEntity(warehouse);
    }
}
