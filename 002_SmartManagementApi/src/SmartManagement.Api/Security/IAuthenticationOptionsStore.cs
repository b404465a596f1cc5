namespace SmartManagement.Api.Security;

/// <summary>Les réglages d'authentification en vigueur (relus quand appsettings.json change).</summary>
public interface IAuthenticationOptionsStore
{
    AuthenticationOptions Current { get; }
}
