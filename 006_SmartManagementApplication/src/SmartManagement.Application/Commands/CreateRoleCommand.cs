/*
 * Defines the request to create a role and its handler, which builds a Role for the current
 * company from the given name and permissions, saves it, and returns it mapped to a DTO.
 */
namespace SmartManagement.Application.Commands;

using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

public sealed record CreateRoleCommand(string Name, IReadOnlyCollection<string> Permissions);

public sealed class CreateRoleCommandHandler : IHandler<CreateRoleCommand, Dto.RoleDto>
{
    private readonly IRoleRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public CreateRoleCommandHandler(IRoleRepository repository, ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _companyScope = companyScope;
    }

    public async Task<Dto.RoleDto> HandleAsync(CreateRoleCommand command, CancellationToken cancellationToken = default)
    {
        // The company comes from the scope provider, because the command carries no company of its
        // own.
        var role = new Role(_companyScope.CurrentCompanyId, command.Name, command.Permissions);
        await _repository.SaveAsync(role, cancellationToken);
        return Dto.RoleDto.FromEntity(role);
    }
}
