/*
 * Carries a new user's name, plaintext password and role identifier.
 */
namespace SmartManagement.Application.Commands;

public sealed record CreateUserCommand(string UserName, string Password, Guid RoleId);
