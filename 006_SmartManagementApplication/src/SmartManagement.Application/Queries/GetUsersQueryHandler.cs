/*
 * Loads all users through the repository and maps each one to a UserDto, keeping the order the
 * repository returns.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Queries;

/// <summary>Lists every user.</summary>
public sealed class GetUsersQueryHandler : IHandler<GetUsersQuery, IReadOnlyList<UserDto>>
{
    private readonly IUserRepository _repository;

    public GetUsersQueryHandler(IUserRepository repository)
    {
        _repository = repository;
    }

    public async Task<IReadOnlyList<UserDto>> HandleAsync(GetUsersQuery query, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<User> users = await _repository.ListAsync(cancellationToken);
        // Spreading into a collection expression runs the projection once, so callers get a filled
        // list rather than a deferred query.
        return [.. users.Select(UserDto.FromEntity)];
    }
}
