namespace SmartManagement.Application.Dto;

/// Action réalisée pour un tiers importé.
public enum ThirdImportAction
{
    /// Création d'un nouveau tiers actif.
    Create,

    /// Mise à jour d'un tiers existant.
    Update,

    /// Erreur bloquante sur la ligne.
    Error
}
