/*
 * Assembles the charts dashboard for a date range in one call. It returns monthly figures for the
 * period and for the same period a year earlier, product, customer and supplier rankings, and an
 * ageing of outstanding customer invoices as of the end date. The range is checked first: the
 * start must not be after the end, and the range may touch at most 36 calendar months. The
 * repositories are then awaited one after another. Months with no repository row get zeroed
 * figures, so every month of the range appears in the chart.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Question agrégée utilisée par la vue Graphiques : un aller-retour pour les courbes, top produits,
/// top clients/fournisseurs et balance âgée, sur des périodes bornées.
/// </summary>
public sealed record GetDashboardChartsQuery(DateOnly From, DateOnly To, int Take = 10);

public sealed class GetDashboardChartsQueryHandler : IHandler<GetDashboardChartsQuery, DashboardChartsDto>
{
    private readonly IDashboardRepository _dashboard;
    private readonly IReportRepository _reports;
    private const int MaxMonths = 36;

    public GetDashboardChartsQueryHandler(IDashboardRepository dashboard, IReportRepository reports)
    {
        _dashboard = dashboard;
        _reports = reports;
    }

    public async Task<DashboardChartsDto> HandleAsync(GetDashboardChartsQuery query, CancellationToken cancellationToken = default)
    {
        if (query.From > query.To)
        {
            throw new DomainException("La date de début doit précéder la date de fin.");
        }

        var months = Months(query.From, query.To);
        if (months.Count > MaxMonths)
        {
            throw new DomainException($"La période du tableau de bord est limitée à {MaxMonths} mois.");
        }

        // For example, 0 becomes 1 and 200 becomes 50; the same limit feeds the customer and
        // supplier rankings.
        var take = Math.Clamp(query.Take, 1, 50);
        var current = await _dashboard.GetMonthlyFiguresAsync(query.From, query.To, cancellationToken);
        // AddYears(-1) on 29 February gives 28 February, the last valid day of that month.
        var previous = await _dashboard.GetMonthlyFiguresAsync(query.From.AddYears(-1), query.To.AddYears(-1), cancellationToken);
        var products = await _dashboard.GetProductRankingAsync(query.From, query.To, cancellationToken);
        // Each month pairs its own figures with the same month one year earlier, substituting
        // Empty when either row is missing.
        var chartMonths = months
            .Select(month => new DashboardChartMonthDto(
                current.FirstOrDefault(m => m.Year == month.Year && m.Month == month.Month)
                    ?? Empty(month.Year, month.Month),
                previous.FirstOrDefault(m => m.Year == month.Year - 1 && m.Month == month.Month)
                    ?? Empty(month.Year - 1, month.Month)))
            .ToList();
        // The union of the top Take products by revenue, by quantity and by margin, deduplicated
        // by product, can hold up to three times Take entries.
        var top = products
            .OrderByDescending(p => p.Revenue)
            .Take(take)
            .Concat(products.OrderByDescending(p => p.Quantity).Take(take))
            .Concat(products.OrderByDescending(p => p.Margin).Take(take))
            .DistinctBy(p => p.ProductId)
            .OrderByDescending(p => p.Revenue)
            .ThenBy(p => p.Code)
            .ToList();
        var topCustomers = await _dashboard.GetThirdRankingAsync(ThirdType.Customer, query.From, query.To, take, cancellationToken);
        var topSuppliers = await _dashboard.GetThirdRankingAsync(ThirdType.Supplier, query.From, query.To, take, cancellationToken);
        var ageing = await AgeingAsync(query.To, cancellationToken);
        return new DashboardChartsDto(
            query.From, query.To,
            DashboardPeriodTotalsDto.Sum(current), DashboardPeriodTotalsDto.Sum(previous),
            chartMonths, top, topCustomers, topSuppliers, ageing);
    }

    private async Task<DashboardAgeingDto> AgeingAsync(DateOnly asOf, CancellationToken cancellationToken)
    {
        // Loads customer invoices outstanding as of asOf, then sums their remaining amounts into
        // ranges of days past due.
        var outstanding = await _reports.GetInvoicesAsync(
            new ReportFilter(ThirdType.Customer, AsOf: asOf),
            InvoicesReportScope.Outstanding,
            cancellationToken);
        decimal Bucket(int min, int max) => outstanding
            .Where(i =>
            {
                // Invoices not yet due give a negative difference, clamped to 0. So an invoice due
                // ten days after asOf shares the 0 bucket with invoices due exactly on asOf. One
                // due 45 days before asOf falls in 31–60.
                var age = Math.Max(0, asOf.DayNumber - i.DueDate.DayNumber);
                return age >= min && age <= max;
            })
            .Sum(i => i.RemainingAmount);
        // The inclusive bounds are contiguous and cover every age from 0 upward, so each invoice
        // is counted in exactly one bucket.
        return new DashboardAgeingDto(Bucket(0, 0), Bucket(1, 30), Bucket(31, 60), Bucket(61, 90), Bucket(91, int.MaxValue));
    }

    private static List<(int Year, int Month)> Months(DateOnly from, DateOnly to)
    {
        var months = new List<(int, int)>();
        // Starting on the 1st includes partial months: 31 January to 1 March yields January,
        // February and March. The Count guard lets the list reach MaxMonths + 1 entries, just
        // enough for the caller's limit check to fail.
        for (var d = new DateOnly(from.Year, from.Month, 1); d <= to && months.Count <= MaxMonths; d = d.AddMonths(1))
        {
            months.Add((d.Year, d.Month));
        }
        return months;
    }

    /// <summary>
    /// A row for the given year and month whose figures are all zero.
    /// </summary>
    private static DashboardMonthFiguresDto Empty(int year, int month) =>
        new(year, month, 0m, 0m, 0, 0m, 0m, 0m, 0m);
}
