/*
 * Checks a payment against the selected invoices' positive balances and splits it into the part
 * settling them and any surplus kept as an advance, throwing DomainException on each broken rule.
 */
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.ValueObjects;

public sealed record PaymentDistribution(decimal Amount, decimal AllocatedAmount, decimal AdvanceAmount)
{
    /// <summary>Distributes a payment amount over invoices, the remainder as an advance.</summary>
    public static PaymentDistribution Compute(IEnumerable<decimal> outstandingAmounts,
        decimal? manualAmount, bool allowAdvance)
    {
        var balances = outstandingAmounts.ToArray();
        if (balances.Any(balance => balance <= 0))
            throw new DomainException("Les factures sélectionnées doivent avoir un solde positif.");
        var total = balances.Sum();
        // Without a manual amount, the payment equals the balances' total, so no advance arises.
        var amount = manualAmount ?? total;
        if (amount <= 0)
            throw new DomainException("Le montant du règlement doit être positif.");
        if (amount >= 100_000_000_000_000m || amount != decimal.Round(amount, 4))
            throw new DomainException("Le montant doit être inférieur à 100 000 000 000 000 et comporter au plus quatre décimales.");
        if (amount > total && !allowAdvance)
            throw new DomainException("Le montant dépasse le solde des factures sélectionnées. Autorisez le reliquat en avance ou corrigez le montant.");
        // Example: balances 300 and 200 with 600 entered give 500 allocated and 100 advance.
        return new PaymentDistribution(amount, Math.Min(amount, total), Math.Max(0m, amount - total));
    }
}
