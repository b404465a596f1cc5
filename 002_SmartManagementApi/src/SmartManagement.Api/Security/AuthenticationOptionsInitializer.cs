using Microsoft.Extensions.Options;

namespace SmartManagement.Api.Security;

/// <summary>Après la configuration lue : au moins un essai et une minute de blocage.</summary>
public sealed class AuthenticationOptionsInitializer : IConfigureOptions<AuthenticationOptions>
{
    public void Configure(AuthenticationOptions options)
    {
        options.MaxFailedAttempts = Math.Max(1, options.MaxFailedAttempts);
        options.LockoutMinutes = Math.Max(1, options.LockoutMinutes);
    }
}
