namespace SmartManagement.Application.Queries;

/// <summary>
/// Purchase-VAT deduction statement of a declaration period: the payments made to
/// suppliers, allocated back to the purchase invoices they settle.
/// </summary>
/// <param name="Year">The year of the declaration period.</param>
/// <param name="Period">The month (1 à 12) or the quarter (1 à 4).</param>
/// <param name="Regime">1 = mensuel, 2 = trimestriel.</param>
/// <param name="Prorata">The VAT deduction ratio, in percent (100 unless stated).</param>
public sealed record GetVatDeductionsQuery(int Year, int Period, int Regime, decimal Prorata = 100m);
