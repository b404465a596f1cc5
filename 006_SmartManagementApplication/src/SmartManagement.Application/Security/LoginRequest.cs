/*
 * User name and password submitted by a user to sign in.
 */
namespace SmartManagement.Application.Security;

public sealed record LoginRequest(string UserName, string Password);
