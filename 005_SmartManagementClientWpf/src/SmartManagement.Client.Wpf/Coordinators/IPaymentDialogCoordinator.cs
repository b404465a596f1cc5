using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Coordinators;

/// <summary>Saisie d'un règlement (ou d'un acompte) dans sa fenêtre.</summary>
public interface IPaymentDialogCoordinator
{
    /// <summary>
    /// Ouvre la saisie pour le tiers et, le cas échéant, la facture présélectionnés. Vrai si un règlement a été enregistré.
    /// </summary>
    Task<bool> ShowAsync(ThirdType side, Guid? thirdId, Guid? invoiceId);
}
