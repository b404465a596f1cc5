using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Ports;

/// <summary>Port de sauvegarde et restauration du fichier de base de données.</summary>
public interface IDatabaseMaintenance
{
    /// <summary>Indique si le moteur sait sauvegarder ce dont l'application a besoin.</summary>
    bool IsSupported { get; }

    /// <summary>Dossier proposé par défaut pour les sauvegardes horodatées.</summary>
    string DefaultFolder { get; }

    Task<DatabaseBackupDto> BackupAsync(string filePath, CancellationToken cancellationToken = default);

    Task RestoreAsync(string filePath, CancellationToken cancellationToken = default);
}
