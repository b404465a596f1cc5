/*
 * Handles manual database backup and restore through command handlers, using a file path the
 * caller supplies. It also runs an automatic daily backup directly through IDatabaseMaintenance,
 * with rolling retention. The automatic run writes to an Auto subfolder of the maintenance default
 * folder. It does nothing when the kept count is zero or less, when maintenance is unsupported, or
 * when a file for today already exists. Otherwise it writes a new file and deletes the oldest
 * files beyond the kept count. DefaultFolder opens a new scope each time it is read.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

internal sealed class LocalDatabaseBackupService(IServiceScopeFactory scopeFactory, IConfiguration configuration) : IDatabaseBackupService
{
    /// <summary>
    /// The retention pattern further down repeats this prefix as a literal, so both must change
    /// together.
    /// </summary>
    private const string AutomaticPrefix = "SmartManagement-auto-";

    public string DefaultFolder
    {
        get
        {
            using var scope = scopeFactory.CreateScope();
            return scope.ServiceProvider.GetRequiredService<IDatabaseMaintenance>().DefaultFolder;
        }
    }

    public async Task<DatabaseBackupDto> BackupAsync(string filePath, CancellationToken cancellationToken = default)
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<BackupDatabaseCommand, DatabaseBackupDto>>();
        return await handler.HandleAsync(new BackupDatabaseCommand(filePath), cancellationToken);
    }

    public async Task<DatabaseRestoreDto> RestoreAsync(string filePath, CancellationToken cancellationToken = default)
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<RestoreDatabaseCommand, DatabaseRestoreDto>>();
        return await handler.HandleAsync(new RestoreDatabaseCommand(filePath), cancellationToken);
    }

    public async Task<DatabaseBackupDto?> RunAutomaticBackupAsync(CancellationToken cancellationToken = default)
    {
        // Backup:AutomaticCount defaults to 7 when it is not configured.
        var keep = configuration.GetValue("Backup:AutomaticCount", 7);
        string folder;

        // The scope stays open across the backup and the retention pass, so the maintenance
        // service lives until both finish.
        using (var scope = scopeFactory.CreateScope())
        {
            var maintenance = scope.ServiceProvider.GetRequiredService<IDatabaseMaintenance>();
            if (keep <= 0 || !maintenance.IsSupported)
            {
                return null;
            }

            folder = Path.Combine(maintenance.DefaultFolder, "Auto");
            // Names start with the prefix and the date as yyyyMMdd. The date appears in descending
            // order of significance, so a plain string sort by name is also a sort by date.
            var prefix = $"{AutomaticPrefix}{DateTime.Today:yyyyMMdd}";
            // At most one automatic backup is made per calendar day. The Directory.Exists check
            // comes first because EnumerateFiles throws when the folder is missing, for example on
            // the first run.
            if (Directory.Exists(folder) && Directory.EnumerateFiles(folder, prefix + "*.bak").Any())
            {
                return null;
            }

            // A HHmmss suffix follows the date. For instance, date then 093000 sorts after date
            // then 081500 of the same day.
            var path = Path.Combine(folder, $"{prefix}-{DateTime.Now:HHmmss}.bak");
            // After this await, the rest of the method may continue off the original
            // synchronization context.
            var backup = await maintenance.BackupAsync(path, cancellationToken).ConfigureAwait(false);

            // Retencion deslizante: conserva los ficheros mas recientes por nombre,
            // incluido el recien copiado, y borra el resto.
            foreach (var file in new DirectoryInfo(folder).GetFiles("SmartManagement-auto-*.bak")
                         .OrderByDescending(f => f.Name)
                         .Skip(keep))
            {
                file.Delete();
            }

            // Returns the backup result. Every early exit above returns null instead.
            return backup;
        }
    }
}
