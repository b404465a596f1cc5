namespace SmartManagement.Application.Dto;

/// <summary>
/// Metadonnees d'une sauvegarde d'entreprise : contenu de l'archive et
/// controles d'integrite.
/// </summary>
public sealed record CompanyBackupInfoDto(
    Guid CompanyId,
    string Name,
    string Code,
    string? IceNumber,
    string? IfNumber,
    DateTime CreatedAt,
    string? CreatedBy,
    string AppVersion,
    string SchemaVersion,
    int ThirdCount,
    int ProductCount,
    int DocumentCount,
    int PaymentCount,
    int ExerciceCount);
