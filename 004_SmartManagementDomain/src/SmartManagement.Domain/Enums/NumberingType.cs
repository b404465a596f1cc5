namespace SmartManagement.Domain.Enums;

/// <summary>
/// Identifie la séquence de numérotation. Les valeurs supérieures à 999 sont réservées à l'utilisateur.
/// </summary>
public enum NumberingType
{
    /// <summary>N° de série de la société.</summary>
    Company = 0,

    /// <summary>N° de tiers client et N° de dossier client.</summary>
    Customer = 1,

    /// <summary>N° de tiers fournisseur et N° de dossier fournisseur.</summary>
    Supplier = 2,

    /// <summary>Article (code produit).</summary>
    Product = 3,

    // Documents de vente
    Quotation = 10,
    CustomerOrder = 11,
    GoodDelivery = 12,
    CustomerInvoice = 13,
    CustomerCreditNote = 14,

    // Documents d'approvisionnement
    SupplierOrder = 20,
    GoodReceipt = 21,
    SupplierInvoice = 22,
    SupplierCreditNote = 23,

    // Règlements (espèces, chèque, virement, lettre de change, BOR)
    CustomerPayment = 30,
    SupplierPayment = 31
}
