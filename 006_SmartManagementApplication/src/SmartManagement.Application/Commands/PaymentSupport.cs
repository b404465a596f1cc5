using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Réserve le prochain numéro (REG/REGF) d'un règlement et fait avancer le compteur,
/// comme pour une pièce commerciale.
/// </summary>
internal static class PaymentSupport
{
    public static async Task<string> ReserveNumberAsync(
        INumberingPolicyRepository policies,
        Guid companyId,
        ThirdType side,
        CancellationToken cancellationToken)
    {
        // Any side other than Customer is numbered as a supplier payment.
        var type = side == ThirdType.Customer ? NumberingType.CustomerPayment : NumberingType.SupplierPayment;
        // With no stored policy, numbering starts at 1 with prefix REG for customers, or REGF
        // otherwise.
        var policy = await policies.GetByDocumentTypeAsync(type, cancellationToken)
            ?? new NumberingPolicy(companyId, type, side == ThirdType.Customer ? "REG" : "REGF", 1);
        var number = policy.NextNumber();
        policy.Advance();
        await policies.SaveAsync(policy, cancellationToken);
        return number;
    }
}
