namespace SmartManagement.Application.Dto;

/// Action réalisée pour une fiche importée.
public enum ProductImportAction
{
    /// Création d'une nouvelle fiche active.
    Create,

    /// Mise à jour d'une fiche existante.
    Update,

    /// Erreur bloquante sur la ligne.
    Error
}
