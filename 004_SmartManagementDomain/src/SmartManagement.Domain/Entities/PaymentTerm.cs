using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// Une modalité de règlement — paiement à terme (30 jours…) ou comptant.
/// </summary>
public sealed class PaymentTerm : CompanyScopedAggregateRoot
{
    public string Name { get; private set; } = null!;

    /// <summary>Le nombre de jours d'échéance — zéro, c'est le paiement comptant.</summary>
    public int Days { get; private set; }

    private PaymentTerm()
    {
    }

    public PaymentTerm(Guid companyId, string name, int days)
        : base(companyId)
    {
        Update(name, days);
    }

    public PaymentTerm(Guid id, Guid companyId, string name, int days)
        : this(companyId, name, days)
    {
        Id = id;
    }

    public void Update(string name, int days)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("Payment term name is required.");
        if (days < 0) throw new DomainException("Payment term days must be zero or greater.");

        Name = name.Trim();
        Days = days;
        MarkUpdated();
    }
}
