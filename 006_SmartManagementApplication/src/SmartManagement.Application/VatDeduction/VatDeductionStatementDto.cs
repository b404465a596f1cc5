namespace SmartManagement.Application.Dto;

public sealed record VatDeductionStatementDto(
    string TaxIdentifier,
    int Year,
    int Period,
    int Regime,
    decimal Prorata,
    DateOnly From,
    DateOnly To,
    IReadOnlyList<VatDeductionLineDto> Lines,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Total HT : somme des montants HT des lignes du relevé.
    /// </summary>
    public decimal TotalWithoutTax =>
        Lines.Sum(l => l.WithoutTaxAmount);

    /// <summary>
    /// Total TVA : somme des montants de TVA des lignes du relevé.
    /// </summary>
    public decimal TotalVat =>
        Lines.Sum(l => l.VatAmount);
}
