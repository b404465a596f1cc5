using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>
/// Backup/restore of the active workspace's database, plus the automatic backup.
/// </summary>
public interface IDatabaseBackupService
{
    /// <summary>Default folder offered for backups/restores (when configured).</summary>
    string DefaultFolder { get; }

    Task<DatabaseBackupDto> BackupAsync(string filePath, CancellationToken cancellationToken = default);

    Task<DatabaseRestoreDto> RestoreAsync(string filePath, CancellationToken cancellationToken = default);

    Task<DatabaseBackupDto> RunAutomaticBackupAsync(CancellationToken cancellationToken = default);
}
