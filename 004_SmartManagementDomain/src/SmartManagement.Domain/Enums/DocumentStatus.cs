namespace SmartManagement.Domain.Enums;

public enum DocumentStatus
{
    Draft,
    Validated,
    Transferred,
    /// <summary>Règlement obtenu mais non encore couvert en totalité (paiement partiel, ou effet accepté mais non
    /// échu) : le solde reste à régler. La facture n'est donc pas soldée tant qu'elle est dans cet état.</summary>
    PartiallyPaid,
    Paid,
    Cancelled,
    /// <summary>Effet client (lettre de change / BOR) accepté par le tiré, en attente d'échéance.</summary>
    Accepted,
    /// <summary>Effet client refusé (impayé) par le tiré.</summary>
    Rejected,
    /// <summary>Avoir remboursé en espèces plutôt que par imputation sur une facture.</summary>
    Refunded,
    /// <summary>Facture soldée entièrement par des avoirs imputés.</summary>
    PaidByCredit,
    Invoiced
}
