/*
 * Builds a restocking proposal by matching candidate products against outstanding supplier order
 * quantities; each product whose projected stock falls below its minimum gets a suggested order
 * line, and lines come back sorted by product code with the supplier list.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

public sealed class GetReplenishmentQueryHandler : IHandler<GetReplenishmentQuery, ReplenishmentDto>
{
    private readonly IReplenishmentRepository _replenishment;
    private readonly IReportRepository _reports;

    public GetReplenishmentQueryHandler(IReplenishmentRepository replenishment, IReportRepository reports)
    {
        _replenishment = replenishment;
        _reports = reports;
    }

    public async Task<ReplenishmentDto> HandleAsync(GetReplenishmentQuery query, CancellationToken cancellationToken = default)
    {
        var suppliers = await _replenishment.ListSuppliersAsync(cancellationToken);
        var candidates = await _replenishment.ListCandidatesAsync(cancellationToken);
        // With no candidates, the backlog report is never queried, but suppliers are still
        // returned.
        if (candidates.Count == 0)
            return new ReplenishmentDto([], suppliers);

        // Draft supplier orders count as already ordered; remaining quantities are summed per
        // product, and products without backlog get zero.
        var backlog = await _reports.GetOrderBacklogAsync(new ReportFilter(ThirdType.Supplier), includeDrafts: true, cancellationToken);
        var onOrder = backlog.GroupBy(row => row.ProductId)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Remaining));

        // OfType drops the nulls that Suggest returns for products needing no order.
        var lines = candidates
            .Select(candidate => Suggest(candidate, onOrder.GetValueOrDefault(candidate.ProductId)))
            .OfType<ReplenishmentLineDto>()
            .OrderBy(line => line.ProductCode, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new ReplenishmentDto(lines, suppliers);
    }

    /// <summary>Formule de réapprovisionnement standard PGI : stock futur = stock + commandes ; si inférieur
    /// au stock minimum, commande le manque jusqu'au maximum (ou au minimum), arrondi à l'emballage.</summary>
    public static ReplenishmentLineDto? Suggest(ReplenishmentLineDto candidate, decimal onOrder)
    {
        var future = candidate.Stock + onOrder;
        if (future >= candidate.MinimumStock) return null;
        // Stock 5, on order 3, minimum 10, maximum 20: future 8, quantity 12; packaging 5 rounds
        // 2.4 packs up to 3, giving 15.
        var quantity = Math.Max(candidate.MaximumStock ?? 0m, candidate.MinimumStock) - future;
        if (candidate.PackagingQuantity is > 0m and var packaging)
            quantity = Math.Ceiling(quantity / packaging) * packaging;
        return candidate with { OnOrder = onOrder, SuggestedQuantity = quantity };
    }
}
