using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;

namespace SmartManagement.Api.Security;

/// <summary>
/// Chaque connexion refusée est inscrite au journal d'audit de la base, au nom du poste ; après
/// <see cref="AuthenticationOptions.MaxFailedAttempts"/> refus en <see cref="AuthenticationOptions.LockoutMinutes"/>
/// minutes, le poste attend. Le compte vaut pour tous les serveurs qui partagent la base.
/// </summary>
public sealed class DatabaseSecurityThrottle(
    IServiceScopeFactory scopes,
    IAuthenticationOptionsStore options,
    ISecurityOperationContext operation,
    IAuditLogContext auditLog) : ISecurityThrottle
{
    private const string FailedLogin = "Connexion";
    private const string Refused = "Refus";

    public async Task EnsureAllowedAsync(CancellationToken cancellationToken = default)
    {
        var settings = options.Current;
        var since = DateTime.Now.AddMinutes(-settings.LockoutMinutes);
        using var scope = scopes.CreateScope();
        var entries = await scope.ServiceProvider.GetRequiredService<IAuditRepository>().ListAsync(
            DateOnly.FromDateTime(since), DateOnly.FromDateTime(DateTime.Now), operation.ClientAddress, 100, cancellationToken);
        var failures = entries.Count(e => e.Operation == FailedLogin && e.Action == Refused
                                          && e.UserName == operation.ClientAddress && e.OccurredAt >= since);
        if (failures >= settings.MaxFailedAttempts)
            throw new AccessDeniedException($"Trop d'essais de connexion refusés : réessayez dans {settings.LockoutMinutes} minutes.");
    }

    public Task RecordFailureAsync(CancellationToken cancellationToken = default)
        => auditLog.RecordAsync(FailedLogin, Refused, cancellationToken);
}
