namespace SmartManagement.Domain.Enums;

public enum PaymentStatus
{
    /// <summary>Brouillon : ni comptabilisé en banque ni imputé.</summary>
    Draft,
    /// <summary>Enregistré : comptabilisé en banque, mais non encore imputé sur des factures.</summary>
    Validated,
    /// <summary>Partiellement imputé : il demeure un avoir disponible.</summary>
    PartiallyAllocated,
    /// <summary>Entièrement imputé : avoir épuisé.</summary>
    FullyAllocated,
    Cancelled
}
