using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// Agrégat racine rattaché à une société : chaque instance porte l'identifiant de la société
/// à laquelle elle appartient.
/// </summary>
public abstract class CompanyScopedAggregateRoot : AggregateRoot
{
    public Guid CompanyId { get; protected set; }

    /// <summary>Constructeur de persistance d'EF Core.</summary>
    protected CompanyScopedAggregateRoot()
    {
    }

    protected CompanyScopedAggregateRoot(Guid companyId)
    {
        if (companyId == Guid.Empty)
        {
            throw new DomainException("CompanyId is required.");
        }

        CompanyId = companyId;
    }
}
