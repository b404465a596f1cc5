/*
 * Serves a parameterless roles query: the handler loads every role from the role repository and
 * maps each one to a RoleDto.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

public sealed record GetRolesQuery;

public sealed class GetRolesQueryHandler : IHandler<GetRolesQuery, IReadOnlyList<RoleDto>>
{
    private readonly IRoleRepository _repository;

    public GetRolesQueryHandler(IRoleRepository repository) => _repository = repository;

    public async Task<IReadOnlyList<RoleDto>> HandleAsync(
        GetRolesQuery query,
        CancellationToken cancellationToken = default)
    {
        var roles = await _repository.ListAsync(cancellationToken);
        // ToList runs the projection right away, so the caller gets a concrete list rather than a
        // deferred sequence.
        return roles.Select(RoleDto.FromEntity).ToList();
    }
}
