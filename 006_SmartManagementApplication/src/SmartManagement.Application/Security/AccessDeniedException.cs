/*
 * Exception thrown when the current account lacks a required permission.
 */
namespace SmartManagement.Application.Security;

public sealed class AccessDeniedException : Exception
{
    public AccessDeniedException(string message = "Vous n'avez pas les droits nécessaires.") : base(message) { }
}
