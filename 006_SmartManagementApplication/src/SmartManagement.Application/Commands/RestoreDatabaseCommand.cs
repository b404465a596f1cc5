namespace SmartManagement.Application.Commands;

using SmartManagement.Application.Ports;
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Exceptions;

/// <summary>
/// Remplace la base des dossiers par la sauvegarde du fichier. La base en service est d'abord
/// sauvegardée dans le dossier par défaut : ce second fichier datant du même moment que les pertes
/// garde la trace de ce que la restauration a effacé.
/// </summary>
public sealed record RestoreDatabaseCommand(string FilePath);

public sealed class RestoreDatabaseCommandHandler : IHandler<RestoreDatabaseCommand, DatabaseRestoreDto>
{
    private readonly IDatabaseMaintenance _database;

    public RestoreDatabaseCommandHandler(IDatabaseMaintenance database)
    {
        _database = database;
    }

    public async Task<DatabaseRestoreDto> HandleAsync(RestoreDatabaseCommand command,
        CancellationToken cancellationToken = default)
    {
        DatabaseSupport.EnsureSupported(_database);
        if (string.IsNullOrWhiteSpace(command.FilePath))
            throw new DomainException("Choisissez le fichier de sauvegarde à restaurer.");

        var safety = await _database.BackupAsync(
            DatabaseSupport.DatedPath(_database.DefaultFolder, "avant-restauration"), cancellationToken);
        await _database.RestoreAsync(command.FilePath.Trim(), cancellationToken);
        return new DatabaseRestoreDto(safety);
    }
}
