namespace SmartManagement.Application.Ports;

/// <summary>Le dossier dans lequel regrouper l'archive, et s'il accepte d'y remplacer ce qui existe.</summary>
public sealed record CompanyArchiveTarget(Guid CompanyId, string Code, bool Replace);
