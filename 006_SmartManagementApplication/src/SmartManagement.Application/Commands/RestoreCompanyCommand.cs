namespace SmartManagement.Application.Commands;

using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Application.Dto;

/// <summary>
/// Restaure un dossier à partir d'un fichier de sauvegarde. Restauré sous un code libre, le dossier
/// vient <b>à côté</b> de ceux déjà en place ; restauré sous le code d'un dossier existant, il le
/// <b>remplace entièrement</b>, après une copie de sûreté de l'ancien dossier.
/// </summary>
public sealed record RestoreCompanyCommand(byte[] Content);

public sealed class RestoreCompanyCommandHandler : IHandler<RestoreCompanyCommand, CompanyRestoreDto>
{
    private readonly ICompanyArchive _archive;
    private readonly ICompanyRepository _companies;
    private readonly IDatabaseMaintenance _database;
    private readonly SecuritySession _session;

    public RestoreCompanyCommandHandler(ICompanyArchive archive, ICompanyRepository companies,
        IDatabaseMaintenance database, SecuritySession session)
    {
        _archive = archive;
        _companies = companies;
        _database = database;
        _session = session;
    }

    public async Task<CompanyRestoreDto> HandleAsync(RestoreCompanyCommand command,
        CancellationToken cancellationToken = default)
    {
        if (command.Content is not { Length: > 0 })
            throw new DomainException("Choisissez le fichier du dossier à restaurer.");

        var backup = _archive.ReadInfo(command.Content);
        var plan = await CompanyArchiveSupport.PlanAsync(backup, _companies, cancellationToken);
        string? safetyCopyPath = null;
        if (plan.Replaced is { } existing)
        {
            var content = await _archive.ExportAsync(existing.Id, cancellationToken, _session.Account?.UserName);
            var folder = Path.Combine(_database.DefaultFolder, "Dossiers");
            Directory.CreateDirectory(folder);
            safetyCopyPath = Path.Combine(folder,
                "avant-restauration " + CompanyArchiveSupport.FileName(existing.Code, existing.Name, DateTime.Now));
            await File.WriteAllBytesAsync(safetyCopyPath, content, cancellationToken);
        }

        await _archive.ImportAsync(command.Content,
            new CompanyArchiveTarget(plan.TargetId, plan.Code, plan.Replaced != null), cancellationToken);

        return new CompanyRestoreDto(plan.TargetId, backup.Name, plan.Code, plan.Replaced != null, safetyCopyPath);
    }
}
