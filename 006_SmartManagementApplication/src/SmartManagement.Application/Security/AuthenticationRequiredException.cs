/*
 * Exception thrown when an operation needs a signed-in user.
 */
namespace SmartManagement.Application.Security;

public sealed class AuthenticationRequiredException : Exception
{
    public AuthenticationRequiredException() : base("Veuillez vous connecter.") { }
}
