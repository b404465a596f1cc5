namespace SmartManagement.Application.Dto;

// DashboardMonthFiguresDto : voir DashboardDto.cs (avec année, mois et marge).

/// <summary>Indicateurs calculés sur une période : marge (CA lignes − coût),
/// taux de marge (null sans CA lignes) et panier moyen (null sans
/// facture).</summary>
public sealed record DashboardPeriodTotalsDto(
    decimal Sales,
    decimal Purchases,
    int InvoiceCount,
    decimal LinesRevenue,
    decimal CostAmount,
    decimal Collected,
    decimal Disbursed)
{
    public decimal Margin => LinesRevenue - CostAmount;
    /// <summary>
    /// Percentage to two decimals: revenue 200, cost 150 gives 25.00. The null guard avoids decimal
    /// division by zero.
    /// </summary>
    public decimal? MarginRate =>
        LinesRevenue == 0 ? null : Math.Round(Margin * 100 / LinesRevenue, 2);
    /// <summary>
    /// Divides Sales, not LinesRevenue: 1000 over 3 invoices gives 333.33.
    /// </summary>
    public decimal? AverageBasket =>
        InvoiceCount == 0 ? null : Math.Round(Sales / InvoiceCount, 2);

    /// <summary>
    /// Ratios are recomputed from summed totals rather than averaged per month; an empty sequence
    /// yields all zeros, so both ratios are null.
    /// </summary>
    public static DashboardPeriodTotalsDto Sum(
        IEnumerable<DashboardMonthFiguresDto> months)
    {
        // Materialised once so the seven sums below enumerate the source a single time.
        var list = months.ToList();
        return new(
            list.Sum(m => m.Sales),
            list.Sum(m => m.Purchases),
            list.Sum(m => m.InvoiceCount),
            list.Sum(m => m.LinesRevenue),
            list.Sum(m => m.CostAmount),
            list.Sum(m => m.Collected),
            list.Sum(m => m.Disbursed));
    }
}

/// <summary>Article ou service classé d'une période :
/// quantité, CA et marge.</summary>
public sealed record DashboardProductRankDto(
    Guid ProductId,
    string Code,
    string Designation,
    decimal Quantity,
    decimal Revenue,
    decimal Margin);

/// <summary>Tiers classé d'une période (CA vente ou charge
/// achat selon la liste).</summary>
public sealed record DashboardThirdRankDto(
    Guid ThirdId,
    string Code,
    string Name,
    decimal Amount);

/// <summary>Indicateurs ventes : revenu mensuel et d'exercice, encours
/// client, retards de règlement et commandes ouvertes.</summary>
public sealed record DashboardSalesDto(
    decimal MonthRevenue,
    decimal ExerciceRevenue,
    string ExerciceLabel,
    decimal Receivables,
    int OverdueCount,
    decimal OverdueAmount,
    int OpenOrderCount,
    decimal OpenOrderAmount);

/// <summary>Sauvegarde locale de la base de données.</summary>
public sealed record DatabaseBackupDto(
    string FilePath,
    long SizeBytes,
    DateTime CreatedAt);
