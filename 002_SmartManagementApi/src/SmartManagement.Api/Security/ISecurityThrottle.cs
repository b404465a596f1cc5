namespace SmartManagement.Api.Security;

/// <summary>Freine les essais de connexion d'un même poste.</summary>
public interface ISecurityThrottle
{
    /// <summary>Refuse (<see cref="Application.Security.AccessDeniedException"/>) un poste qui a trop échoué.</summary>
    Task EnsureAllowedAsync(CancellationToken cancellationToken = default);

    Task RecordFailureAsync(CancellationToken cancellationToken = default);
}
