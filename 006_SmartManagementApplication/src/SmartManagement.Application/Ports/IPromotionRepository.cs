using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IPromotionRepository
{
    /// <summary>Promotions du référencement articles, celles actives à la date si elle est indiquée.</summary>
    Task<IReadOnlyList<Promotion>> ListAsync(DateOnly? activeOn = null, CancellationToken cancellationToken = default);

    Task<Promotion?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task SaveAsync(Promotion promotion, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
