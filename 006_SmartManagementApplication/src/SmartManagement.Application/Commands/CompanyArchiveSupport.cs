using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Nommage de l'archive d'entreprise (un fichier <c>.flow</c>) et planification
/// d'une restauration.
/// </summary>
internal static class CompanyArchiveSupport
{
    public const string Extension = ".flow";
    public sealed record RestorePlan(Guid TargetId, string Code, Company? Replaced);

    /// <summary>
    /// Décide où l'archive atterrit sans l'écrire.
    /// <list type="bullet">
    /// <item>même identifiant et même entreprise qu'une entreprise existante →
    /// elle est remplacée ;</item>
    /// <item>sinon, ICE ou IF d'une autre entreprise existante → remplacée ;</item>
    /// <item>sinon une entreprise neuve : identifiant de l'archive s'il est libre,
    /// code gardé s'il est libre, sinon un code de la même série (SOC).</item>
    /// </list>
    /// </summary>
    public static async Task<RestorePlan> PlanAsync(
        CompanyBackupInfoDto backup,
        ICompanyRepository companies,
        CancellationToken cancellationToken
    )
    {
        var all = await companies.ListAsync(cancellationToken);
        var sameIdCompany = all.FirstOrDefault(company => company.Id == backup.CompanyId);
        // A company with the same identifier is replaced only if it is the same company, with the
        // name allowed as a last resort. Otherwise another company is matched by ICE or IF alone.
        var replaced =
            sameIdCompany is not null && IsSameCompany(sameIdCompany, backup, true) ? sameIdCompany
            : all.FirstOrDefault(company =>
                company.Id != backup.CompanyId && IsSameCompany(company, backup, false)
            );
        // The target is the replaced company's identifier. Otherwise it is the archive's
        // identifier if no company holds it, else a fresh Guid.
        var targetId = replaced?.Id ?? (sameIdCompany is null ? backup.CompanyId : Guid.NewGuid());
        // The replaced company's own code is excluded from the conflict check. When another
        // company holds the code, the replaced company's code is kept, or a new SOC code is drawn.
        var code =
            all.Any(company =>
                company.Id != replaced?.Id
                && string.Equals(company.Code, backup.Code, StringComparison.OrdinalIgnoreCase)
            )
                ? replaced?.Code ?? await companies.NextCodeAsync("SOC", cancellationToken)
                : backup.Code;
        return new RestorePlan(targetId, code, replaced);
    }

    /// <summary>
    /// Invalid file-name characters become '_'. The result is trimmed, then ".flow" is appended.
    /// </summary>
    public static string FileName(string code, string name, DateTime at) =>
        new string(
            $"{code} {name} {at:yyyyMMdd-HHmmss}".Select(character =>
                    Path.GetInvalidFileNameChars().Contains(character) ? '_' : character
                )
                .ToArray()
        ).Trim()
        + Extension;

    /// <summary>
    /// Même personne morale présumée : l'ICE, à défaut l'IF, décide. Le nom
    /// n'est comparé que sur demande, quand aucun identifiant légal ne tranche.
    /// </summary>
    private static bool IsSameCompany(
        Company company,
        CompanyBackupInfoDto backup,
        bool byName
    )
    {
        var ice = Normalize(company.IceNumber);
        // When both sides have an ICE, it alone decides, and a different ICE returns false even if
        // the IF numbers match.
        if (ice is not null && Normalize(backup.IceNumber) is { } backupIce)
            return ice == backupIce;
        var ifNumber = Normalize(company.IfNumber);
        if (ifNumber is not null && Normalize(backup.IfNumber) is { } backupIf)
            return ifNumber == backupIf;
        // With byName false, companies lacking a usable ICE or IF pair never match.
        return byName && Normalize(company.Name) is { } name && name == Normalize(backup.Name);
    }

    /// <summary>
    /// Removes all whitespace and uppercases, so "ab 12" equals "AB12". Blank input gives null,
    /// which never counts as a match.
    /// </summary>
    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray())
                .ToUpperInvariant();
}
