using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Api.Security;

/// <summary>Inscrit l'opération au journal d'audit, au nom du poste appelant, dans une portée à elle.</summary>
public sealed class AuditLogContext(IServiceScopeFactory scopes, ISecurityOperationContext operation) : IAuditLogContext
{
    public async Task RecordAsync(string name, string action, CancellationToken cancellationToken = default)
    {
        using var scope = scopes.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IAuditRepository>().AddAsync(
            new AuditEntryDto(Guid.NewGuid(), DateTime.Now, operation.ClientAddress, name, action, null, string.Empty), cancellationToken);
    }
}
