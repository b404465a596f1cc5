namespace SmartManagement.Api;

/// <summary>Section « Api » de la configuration.</summary>
public sealed class ApiOptions
{
    public const string SectionName = "Api";
    public const string WindowsServiceName = "SmartManagement";

    /// <summary>Dossier des requêtes qui n'en désignent aucun par l'en-tête X-Company-Id.</summary>
    public Guid CompanyId { get; set; }

    /// <summary>Dossier des sauvegardes, relatif au dossier de contenu s'il n'est pas absolu.</summary>
    public string BackupDirectory { get; set; } = "Backups";

    public string GetBackupDirectoryPath(string contentRoot) => Path.Combine(contentRoot, BackupDirectory);
}
