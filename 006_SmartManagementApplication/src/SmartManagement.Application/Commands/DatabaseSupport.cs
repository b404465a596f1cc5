using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Commands;

/// <summary>Shared guards for the database file operations.</summary>
internal static class DatabaseSupport
{
    /// <summary>Ensures the storage supports the requested file operation.</summary>
    public static void EnsureSupported(IDatabaseMaintenance database)
    {
        if (!database.IsSupported)
        {
            throw new Domain.Exceptions.DomainException(
                "La sauvegarde n'est disponible qu'avec une base SQL Server.");
        }
    }

    /// <summary>Builds a dated file name in the given folder.</summary>
    public static string DatedPath(string folder, string prefix) =>
        Path.Combine(folder, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.bak");
}
