namespace SmartManagement.Api.Security;

/// <summary>Journal d'audit de ce qui arrive hors des commandes de l'Application (les connexions refusées).</summary>
public interface IAuditLogContext
{
    Task RecordAsync(string operation, string action, CancellationToken cancellationToken = default);
}
