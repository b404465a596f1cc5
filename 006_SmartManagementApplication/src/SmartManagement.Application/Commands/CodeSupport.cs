using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Règle de saisie manuelle du code d'un document : facultative et libre tant
/// que sa longueur (50) est respectée. Seul le format exact de la numérotation
/// automatique du type est refusé, car il est réservé à la numérotation.
/// </summary>
internal static class CodeSupport
{
    public const int MaxLength = 50;

    /// <summary>
    /// A null or whitespace-only code becomes null, meaning no manual code.
    /// </summary>
    public static string? Clean(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : code.Trim();

    public static async Task EnsureAllowedAsync(
        INumberingPolicyRepository policies,
        Guid companyId,
        NumberingType type,
        string defaultPrefix,
        string code,
        CancellationToken cancellationToken
    )
    {
        // Length is checked first, so an overlong code never reaches the repository.
        if (code.Length > MaxLength)
            throw new DomainException($"Le code ne doit pas dépasser {MaxLength} caractères.");
        // Without a stored policy, the default prefix starting at 1 still defines the reserved
        // format.
        var policy =
            await policies.GetByDocumentTypeAsync(type, cancellationToken)
            ?? new NumberingPolicy(companyId, type, defaultPrefix, 1);
        // The message shows the next generated number as an example of the refused format.
        if (policy.IsGeneratedFormat(code))
            throw new DomainException(
                $"Le code « {code} » a le format de la numérotation automatique "
                    + $"({policy.NextNumber()}) : laissez le code vide ou choisissez-en un autre."
            );
    }

    public static async Task<NumberingPolicy> PolicyAsync(
        INumberingPolicyRepository policies,
        Guid companyId,
        NumberingType type,
        string defaultPrefix,
        CancellationToken cancellationToken
    ) =>
        await policies.GetByDocumentTypeAsync(type, cancellationToken)
        ?? new NumberingPolicy(companyId, type, defaultPrefix, 1);
}
