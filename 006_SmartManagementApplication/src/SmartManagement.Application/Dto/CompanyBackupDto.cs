namespace SmartManagement.Application.Dto;

/// <summary>
/// Fichier de sauvegarde d'une entreprise : nom a proposer a l'utilisateur,
/// contenu de l'archive et metadonnees de controle.
/// </summary>
public sealed record CompanyBackupDto(
    string FileName,
    byte[] Content,
    CompanyBackupInfoDto Info);
