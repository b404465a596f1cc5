namespace SmartManagement.Application.Dto;

/// <summary>Les données de la vue Graphiques sur une période, comparée à la même période un an plus tôt.</summary>
public sealed record DashboardChartsDto(
    DateOnly From,
    DateOnly To,
    DashboardPeriodTotalsDto Current,
    DashboardPeriodTotalsDto Previous,
    IReadOnlyList<DashboardChartMonthDto> Months,
    IReadOnlyList<DashboardProductRankDto> TopProducts,
    IReadOnlyList<DashboardThirdRankDto> TopCustomers,
    IReadOnlyList<DashboardThirdRankDto> TopSuppliers,
    DashboardAgeingDto Ageing);

/// <summary>Un mois de la période et le même mois de l'année précédente.</summary>
public sealed record DashboardChartMonthDto(DashboardMonthFiguresDto Current, DashboardMonthFiguresDto Previous);

/// <summary>Balance âgée des créances clients : non échu, puis par tranche de retard en jours.</summary>
public sealed record DashboardAgeingDto(decimal NotDue, decimal Days1To30, decimal Days31To60, decimal Days61To90, decimal Over90)
{
    public decimal Total => NotDue + Days1To30 + Days31To60 + Days61To90 + Over90;
}
