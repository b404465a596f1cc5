using SmartManagement.Application.Dto;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Ports;

/// <summary>
/// Agrégations globales du tableau de bord: volume, évolution dans le temps,
/// rythme des commandes et classement.
/// </summary>
public interface IDashboardRepository
{
    /// <summary>Devis en notre faveur en attente d'une décision client.</summary>
    Task<IReadOnlyList<DashboardDocumentDto>> GetPendingQuotationsAsync(int take, CancellationToken cancellationToken = default);

    /// <summary>Commandes clients publiées pas encore soldées: nombre et montant TTC.</summary>
    Task<(int Count, decimal Amount)> GetOpenCustomerOrdersAsync(CancellationToken cancellationToken = default);

    /// <summary>Réappro: articles dont le stock passe sous le seuil d'alerte.</summary>
    Task<DashboardLowStockDto> GetLowStockAsync(int take, CancellationToken cancellationToken = default);

    /// <summary>Figures mensuelles de l'espace, sur les deux côtés à la fois.</summary>
    Task<IReadOnlyList<DashboardMonthFiguresDto>> GetMonthlyFiguresAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default);

    /// <summary>Produits les plus vendus (valorisation TTC) sur la période.</summary>
    Task<IReadOnlyList<DashboardProductRankDto>> GetProductRankingAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default);

    /// <summary>Tiers les plus actifs d'un côté sur la période.</summary>
    Task<IReadOnlyList<DashboardThirdRankDto>> GetThirdRankingAsync(ThirdType side, DateOnly from, DateOnly to, int take, CancellationToken cancellationToken = default);
}
