using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// Taux de commission résolu pour un commercial sur une ligne de vente.
/// Ordre de résolution : <c>(commercial, famille)</c> › <c>commercial</c> › <c>(défaut, famille)</c>
/// › <c>défaut</c>.
/// </summary>
public sealed class CommissionRate : CompanyScopedAggregateRoot
{
    /// <summary>Commercial concerné ; <c>null</c> = taux de défaut (s'applique à tout commercial).</summary>
    public Guid? CommercialId { get; private set; }

    /// <summary>Famille concernée ; <c>null</c> = pas de ciblage famille.</summary>
    public Guid? FamilyId { get; private set; }

    /// <summary>Taux en pourcentage (10 pour 10 %), entre 0 et 100.</summary>
    public decimal Rate { get; private set; }

    private CommissionRate()
    {
    }

    public CommissionRate(
        Guid companyId,
        Guid? commercialId,
        Guid? familyId,
        decimal rate,
        Guid? id = null) : base(companyId)
    {
        if (id.HasValue)
        {
            Id = id.Value;
        }

        Change(commercialId, familyId, rate);
    }

    public void Change(Guid? commercialId, Guid? familyId, decimal rate)
    {
        if (rate < 0m || rate > 100m)
        {
            throw new DomainException("Le taux de commission est un pourcentage entre 0 et 100.");
        }

        CommercialId = commercialId is null || commercialId == Guid.Empty ? null : commercialId;
        FamilyId = familyId is null || familyId == Guid.Empty ? null : familyId;
        Rate = rate;
        MarkUpdated();
    }

    /// <summary>
    /// Taux résolu pour un commercial (+ famille optionnelle) selon l'ordre de résolution, ou
    /// <c>null</c> si aucun taux ne couvre ce couple. Pure de toute persistance : reçoit les taux
    /// déjà chargés.
    /// </summary>
    public static decimal? Resolve(
        IEnumerable<CommissionRate> rates,
        Guid? commercialId,
        Guid? familyId)
    {
        var candidates = rates as IReadOnlyCollection<CommissionRate> ?? [.. rates];

        CommissionRate? Pick(
            Func<CommissionRate, bool> predicate) => candidates.FirstOrDefault(predicate);

        var resolved = Pick(r => commercialId.HasValue && r.CommercialId == commercialId && familyId.HasValue && r.FamilyId == familyId)
            ?? Pick(r => commercialId.HasValue && r.CommercialId == commercialId && r.FamilyId is null)
            ?? Pick(r => r.CommercialId is null && familyId.HasValue && r.FamilyId == familyId)
            ?? Pick(r => r.CommercialId is null && r.FamilyId is null);

        return resolved?.Rate;
    }
}
