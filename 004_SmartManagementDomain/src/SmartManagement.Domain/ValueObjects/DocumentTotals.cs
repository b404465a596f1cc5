using SmartManagement.Domain.Entities;

namespace SmartManagement.Domain.ValueObjects;

public sealed record DocumentTotals(
    decimal LinesAmount,
    decimal DiscountAmount,
    decimal WithoutTaxAmount,
    decimal VatAmount,
    decimal OthersTaxesAmount,
    decimal OtherExpensesAmount,
    decimal TotalAmount,
    decimal RetentionAmount,
    decimal NetToPay,
    IReadOnlyList<VatDetail> VatDetails)
{
    /// <summary>The totals of an empty draft.</summary>
    public static readonly DocumentTotals Zero = new(0, 0, 0, 0, 0, 0, 0, 0, 0, []);

    /// <summary>Computes a document's totals.</summary>
    /// <remarks>The discount reduces the taxable base of every taxed line
    /// prorata to that base; one detail is produced per VAT rate, base and
    /// amount rounded to centimes apiece. Rates and taxable bases are taken
    /// as declared; the amounts are rounded (centimes).</remarks>
    public static DocumentTotals Compute(
        IEnumerable<CommercialDocumentLine> lines,
        decimal discount,
        IEnumerable<DocumentTaxLine> taxes,
        IEnumerable<DocumentChargeLine> charges,
        decimal retentionRate)
    {
        var lineList = lines.ToList();
        var discountFactor = 1m - discount / 100m;
        var linesAmount = lineList.Sum(l => l.WithoutTaxAmount);

        var vatBases = lineList
            .GroupBy(l => l.VatRate)
            .Select(g => (Rate: g.Key,
                Base: Round(g.Sum(l => l.WithoutTaxAmount) * discountFactor)))
            .ToList();
        var withoutTaxAmount = vatBases.Sum(b => b.Base);

        var rateCharges = charges.Select(c => c with { Amount = ChargeAmount(c, withoutTaxAmount) }).ToList();
        var othersTaxesAmount = taxes.Sum(t => TaxAmount(t, lineList, discount));
        var otherExpensesAmount = rateCharges.Sum(c => c.Amount);

        var details = vatBases
            .Concat(rateCharges.Select(c => (Rate: c.VatRate, Base: c.Amount)))
            .GroupBy(b => b.Rate)
            .OrderByDescending(g => g.Key)
            .Select(g =>
            {
                var baseAmount = g.Sum(b => b.Base);
                return new VatDetail(g.Key, baseAmount, Round(baseAmount * g.Key / 100m));
            })
            .ToList();
        var vatAmount = details.Sum(v => v.VatAmount);

        var totalAmount = withoutTaxAmount + vatAmount + othersTaxesAmount + otherExpensesAmount;
        var retentionAmount = Round(vatAmount * retentionRate / 100m);

        return new DocumentTotals(
            linesAmount,
            linesAmount - withoutTaxAmount,
            withoutTaxAmount,
            vatAmount,
            othersTaxesAmount,
            otherExpensesAmount,
            totalAmount,
            retentionAmount,
            totalAmount - retentionAmount,
            details);
    }

    /// <summary>The lines' taxable base carrying one tax's rate during
    /// computation — all of them, or those of its product, discount applied.</summary>
    public static decimal TaxBase(DocumentTaxLine tax, IEnumerable<CommercialDocumentLine> lines, decimal discount) =>
        Round(lines
                  .Where(l => tax.ProductId is null || l.ProductId == tax.ProductId)
                  .Sum(l => l.WithoutTaxAmount)
              * (1m - discount / 100m));

    /// <summary>One tax line's amount during computation — its rate applied to
    /// its base, rounded to centimes.</summary>
    public static decimal TaxAmount(DocumentTaxLine tax, IEnumerable<CommercialDocumentLine> lines, decimal discount) =>
        Round(TaxBase(tax, lines, discount) * tax.Rate / 100m);

    /// <summary>One charge line's amount during computation — its rate applied
    /// to the document's taxable base, or its own amount without a rate.</summary>
    public static decimal ChargeAmount(DocumentChargeLine charge, decimal withoutTaxAmount) =>
        charge.Rate is { } rate ? Round(withoutTaxAmount * rate / 100m) : charge.Amount;

    internal static decimal Round(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
}
