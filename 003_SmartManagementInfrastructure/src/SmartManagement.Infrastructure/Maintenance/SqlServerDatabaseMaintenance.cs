/*
 * Backs up and restores the SQL Server database behind the context to a .bak file on the server's
 * disk. Backup runs the BACKUP statement through the context's own connection. Restore opens a
 * separate connection to master, puts the database in single-user mode, restores it and reopens
 * it. It then clears the connection pools, so no pooled connection to the replaced database is
 * reused.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Infrastructure.Maintenance;

/// <summary>
/// Sauvegarde et restauration de la base SQL Server dans un fichier <c>.bak</c> (BACKUP / RESTORE
/// DATABASE). La base en mémoire ne se sauvegarde pas : <see cref="IsSupported"/> est faux.
/// </summary>
public sealed class SqlServerDatabaseMaintenance(SmartManagementDbContext context) : IDatabaseMaintenance
{
    /// <summary>
    /// IsSqlServer checks the provider configured for the context, so the in-memory setup chosen in
    /// AddInfrastructure makes this false.
    /// </summary>
    public bool IsSupported => context.Database.IsSqlServer();

    public string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartManagement", "Sauvegardes");

    public async Task<DatabaseBackupDto> BackupAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var path = Path.GetFullPath(filePath);
        // The folder is created first because BACKUP TO DISK fails when the target directory does
        // not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The database name cannot be passed as a SQL parameter, so it is read from the connection
        // string and bracketed into the statement, while the path goes as @p0. WITH INIT, FORMAT
        // overwrites whatever backup sets the file already held.
        var database = new SqlConnectionStringBuilder(context.Database.GetConnectionString()).InitialCatalog;
        await context.Database.ExecuteSqlRawAsync(
            $"BACKUP DATABASE [{database}] TO DISK = @p0 WITH INIT, FORMAT", [path], cancellationToken);
        return new DatabaseBackupDto(path, new FileInfo(path).Length, DateTime.Now);
    }

    public async Task RestoreAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var builder = new SqlConnectionStringBuilder(context.Database.GetConnectionString());
        var database = builder.InitialCatalog;
        // The connection points at master so that it does not itself hold the target database open
        // during RESTORE.
        builder.InitialCatalog = "master";
        await using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects other sessions and rolls back their
        // transactions so REPLACE can overwrite the database. MULTI_USER then opens it to everyone
        // again.
        command.CommandText =
            $"ALTER DATABASE [{database}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; " +
            $"RESTORE DATABASE [{database}] FROM DISK = @path WITH REPLACE; " +
            $"ALTER DATABASE [{database}] SET MULTI_USER;";
        command.Parameters.AddWithValue("@path", Path.GetFullPath(filePath));
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Pooled connections still refer to sessions that the restore ended, so every pool is
        // emptied and the next open starts a fresh connection.
        SqlConnection.ClearAllPools();
    }
}
