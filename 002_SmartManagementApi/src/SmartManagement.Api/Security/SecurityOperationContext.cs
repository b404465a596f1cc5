namespace SmartManagement.Api.Security;

/// <summary>Lit l'adresse du poste sur la requête en cours.</summary>
public sealed class SecurityOperationContext(IHttpContextAccessor accessor) : ISecurityOperationContext
{
    public string ClientAddress => accessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? "local";
}
