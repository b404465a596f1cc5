/*
 * Creates a user in the current company by hashing the password, building the entity, saving it
 * through the repository and returning a DTO built from the saved entity.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Commands;

public sealed class CreateUserCommandHandler(IUserRepository repository, ICompanyScopeProvider companyScope, IPasswordHasher passwordHasher)
    : IHandler<CreateUserCommand, UserDto>
{
    private readonly IUserRepository _repository = repository;
    private readonly ICompanyScopeProvider _companyScope = companyScope;
    private readonly IPasswordHasher _passwordHasher = passwordHasher;

    public async Task<UserDto> HandleAsync(CreateUserCommand command, CancellationToken cancellationToken = default)
    {
        // The entity is given only the hash, never the plaintext password from the command.
        var passwordHash = _passwordHasher.Hash(command.Password);
        // The company comes from the scope provider, since the command carries none.
        var user = new User(_companyScope.CurrentCompanyId, command.UserName, passwordHash, command.RoleId);
        await _repository.SaveAsync(user, cancellationToken);
        return UserDto.FromEntity(user);
    }
}
