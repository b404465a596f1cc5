using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// Une promotion commerciale (Paramétrage → Promotions), autonome : ses propres dates,
/// son article ou sa famille d'articles, sa famille de clients et son pourcentage de
/// remise.
/// </summary>
public sealed class Promotion : CompanyScopedAggregateRoot
{
    public string Name { get; private set; } = null!;

    public DateOnly StartDate { get; private set; }

    public DateOnly EndDate { get; private set; }

    /// <summary>L'article visé — null quand c'est une famille d'articles.</summary>
    public Guid? ProductId { get; private set; }

    /// <summary>La famille d'articles visée — null quand c'est un article précis.</summary>
    public Guid? ProductFamilyId { get; private set; }

    /// <summary>La famille de clients visée — null pour tous les clients.</summary>
    public Guid? CustomerFamilyId { get; private set; }

    /// <summary>Pourcentage de remise, supérieur à zéro et au plus 100.</summary>
    public decimal DiscountRate { get; private set; }

    private Promotion()
    {
    }

    public Promotion(Guid companyId, string name, DateOnly startDate, DateOnly endDate,
        Guid? productId, Guid? productFamilyId, Guid? customerFamilyId, decimal discountRate,
        Guid? id = null)
        : base(companyId)
    {
        if (id.HasValue) Id = id.Value;
        Change(name, startDate, endDate, productId, productFamilyId, customerFamilyId, discountRate);
    }

    public void Change(string name, DateOnly startDate, DateOnly endDate,
        Guid? productId, Guid? productFamilyId, Guid? customerFamilyId, decimal discountRate)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("Donnez un libellé à la promotion.");
        if (endDate < startDate) throw new DomainException("La promotion doit finir après son début.");
        if (discountRate <= 0 || discountRate > 100)
            throw new DomainException("La remise de la promotion est un pourcentage entre 0 et 100.");

        productId = productId is null || productId == Guid.Empty ? null : productId;
        productFamilyId = productFamilyId is null || productFamilyId == Guid.Empty ? null : productFamilyId;
        if (productId is not null && productFamilyId is not null)
            throw new DomainException("Une promotion vise un article ou une famille d'articles, pas les deux.");

        Name = name.Trim();
        StartDate = startDate;
        EndDate = endDate;
        ProductId = productId;
        ProductFamilyId = productFamilyId;
        CustomerFamilyId = customerFamilyId is null || customerFamilyId == Guid.Empty ? null : customerFamilyId;
        DiscountRate = discountRate;
        MarkUpdated();
    }

    /// <summary>
    /// Vrai quand cette promotion s'applique à la ligne donnée — l'article (ou sa famille),
    /// le client (ou sa famille), à la date donnée. Un article ou un client sans famille
    /// n'entre pas dans une promotion réservée à une famille.
    /// </summary>
    public bool AppliesTo(Guid productId, Guid? productFamilyId, Guid? customerFamilyId, DateOnly date)
    {
        if (date < StartDate || date > EndDate) return false;
        if (ProductId is not null && ProductId != productId) return false;
        if (ProductFamilyId is not null && ProductFamilyId != productFamilyId) return false;
        if (CustomerFamilyId is not null && CustomerFamilyId != customerFamilyId) return false;
        return true;
    }
}
