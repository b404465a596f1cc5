using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;

namespace SmartManagement.Application.Diagnostics;

/// <summary>
/// Inscrit au journal d'audit chaque commande réussie : l'opérateur de la session, l'opération
/// (le nom de la commande sans son suffixe), l'action d'un changement de statut, et l'identifiant
/// et la référence (numéro, code, libellé ou nom) de l'élément concerné. Les requêtes ne sont pas
/// journalisées.
/// </summary>
internal sealed class AuditDecorator<TInput, TResult>(
    IHandler<TInput, TResult> inner,
    IAuditRepository audit,
    SecuritySession session) : IHandler<TInput, TResult> where TInput : class
{
    public async Task<TResult> HandleAsync(TInput input, CancellationToken cancellationToken = default)
    {
        var result = await inner.HandleAsync(input, cancellationToken);

        var name = typeof(TInput).Name;
        if (!name.EndsWith("Command", StringComparison.Ordinal))
            return result;

        var action = input is ChangeCommercialDocumentStatusCommand change ? change.Action.ToString() : "Execute";
        var entityId = Read<Guid?>(result, "Id") ?? Read<Guid?>(input, "Id");
        var reference = Read<string>(result, "Number") ?? Read<string>(result, "Code")
                        ?? Read<string>(result, "Label") ?? Read<string>(result, "Name") ?? string.Empty;

        await audit.AddAsync(new AuditEntryDto(
            Guid.NewGuid(),
            DateTime.Now,
            session.Account?.UserName ?? string.Empty,
            name[..^"Command".Length],
            action,
            entityId,
            reference), cancellationToken);
        return result;
    }

    private static T? Read<T>(object? source, string property)
        => source?.GetType().GetProperty(property)?.GetValue(source) is T value ? value : default;
}
