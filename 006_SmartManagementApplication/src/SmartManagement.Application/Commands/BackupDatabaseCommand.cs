using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Back up the current database into a dated file.
/// </summary>
/// <param name="FilePath">
/// Where to write the backup. Null to put it in the backups folder.
/// </param>
public sealed record BackupDatabaseCommand(string? FilePath = null);

public sealed class BackupDatabaseCommandHandler : IHandler<BackupDatabaseCommand, DatabaseBackupDto>
{
    private readonly IDatabaseMaintenance _database;

    public BackupDatabaseCommandHandler(IDatabaseMaintenance database) => _database = database;

    public Task<DatabaseBackupDto> HandleAsync(BackupDatabaseCommand command, CancellationToken cancellationToken = default)
    {
        DatabaseSupport.EnsureSupported(_database);
        var path = string.IsNullOrWhiteSpace(command.FilePath)
            ? DatabaseSupport.DatedPath(_database.DefaultFolder, "SmartManagement")
            : command.FilePath.Trim();
        return _database.BackupAsync(path, cancellationToken);
    }
}
