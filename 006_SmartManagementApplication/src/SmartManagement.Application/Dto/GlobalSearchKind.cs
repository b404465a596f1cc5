namespace SmartManagement.Application.Dto;

/// <summary>Nature d'un résultat du menu déroulant de header.</summary>
public enum GlobalSearchKind
{
    /// Un article (raccourci de la fiche produit).
    Product,

    /// Un tiers, client ou fournisseur.
    Third,

    /// Un document commercial ou un bon entrepôt.
    Document
}
