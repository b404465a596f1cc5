namespace SmartManagement.Application.Commands;

/// Opération métier sur un document commercial, traitée par l'adaptateur de stockage.
public enum DocumentAction
{
    /// Valide un brouillon en notre faveur.
    Validate,

    /// Ramène un document validé en notre faveur au statut brouillon.
    BackToDraft,

    /// Enregistre la décision client favorable sur un devis ou une commande pluriannuelle.
    Accept,

    /// Enregistre la décision client défavorable.
    Reject,

    /// Marque la facture comme réglée intégralement, facture.montantRegle = facture.montantTTC.
    MarkPaid,

    /// Annulation avec compte-rendu — jamais de suppression physique d'un document validé.
    Cancel
}
