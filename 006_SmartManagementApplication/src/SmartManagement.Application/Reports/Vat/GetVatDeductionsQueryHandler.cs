/*
 * Builds the purchase-VAT deduction statement for one monthly or quarterly period of the current
 * company. HandleAsync turns the query into a date range and loads the supplier payment
 * allocations in it. It keeps the allocations that point at supplier invoices and splits each one
 * over the invoice's VAT rates by the paid share, giving one numbered line per rate. Warnings
 * collect a blank company IF, suppliers missing an IF or ICE, and cash paid above the daily or
 * monthly limits.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Queries;

/// <summary>
/// The purchase-VAT deduction statement. Every supplier payment falling in a
/// declaration period is allocated over the purchase invoices it settles, and
/// each VAT rate of such an invoice becomes one line.
/// </summary>
/// <remarks>
/// The amounts of each line are approximations: the share of the invoice settled
/// by the payment is applied to the HT and the VAT of each of its rates.
/// </remarks>
public sealed class GetVatDeductionsQueryHandler : IHandler<GetVatDeductionsQuery, VatDeductionStatementDto>
{
    /// <summary>
    /// Set once in the constructor; the company scope gives the id of the company whose IF is
    /// checked and returned.
    /// </summary>
    private IVatDeductionRepository deductions;
    private IDocumentRepository documents;
    private ICompanyRepository companies;
    private ICompanyScopeProvider companyScope;

    public GetVatDeductionsQueryHandler(IVatDeductionRepository deductions, IDocumentRepository documents,
        ICompanyRepository companies, ICompanyScopeProvider companyScope)
    {
        this.deductions = deductions;
        this.documents = documents;
        this.companies = companies;
        this.companyScope = companyScope;
    }

    public async Task<VatDeductionStatementDto> HandleAsync(GetVatDeductionsQuery query, CancellationToken cancellationToken = default)
    {
        (DateOnly from, DateOnly to) = Period(query);

        // A missing company counts as a blank IF: the null-conditional yields null, so the warning
        // is added and a null IF is returned.
        Company? company = await companies.GetByIdAsync(companyScope.CurrentCompanyId, cancellationToken);
        List<string> warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(company?.IfNumber))
        {
            warnings.Add("L'identifiant fiscal (IF) de la société est vide : renseignez-le dans la fiche de la société, il est obligatoire dans le fichier.");
        }

        IReadOnlyList<VatDeductionPaymentDto> allocations = await deductions.ListSupplierAllocationsAsync(from, to, cancellationToken);

        Dictionary<Guid, CommercialDocument> invoices = new Dictionary<Guid, CommercialDocument>();
        // Each document is fetched once even when several payments settle it; unknown ids and
        // documents that are not supplier invoices stay out of the map, so their allocations are
        // dropped below.
        foreach (Guid id in allocations.Select(a => a.DocumentId).Distinct())
        {
            CommercialDocument? invoice = await documents.GetByIdAsync(id, cancellationToken);
            if (invoice is not null && invoice.Type == DocumentType.SupplierInvoice)
            {
                invoices[id] = invoice;
            }
        }

        // An invoice whose supplier is absent from this map still gets lines, with null IF and ICE
        // and an empty name.
        IReadOnlyDictionary<Guid, VatDeductionSupplierDto> suppliers =
            await deductions.GetSuppliersAsync(invoices.Values.Select(i => i.ThirdId), cancellationToken);

        List<VatDeductionLineDto> lines = new List<VatDeductionLineDto>();
        foreach (VatDeductionPaymentDto allocation in allocations.Where(a => invoices.ContainsKey(a.DocumentId))
                     .OrderBy(a => a.PaymentDate))
        {
            CommercialDocument invoice = invoices[allocation.DocumentId];
            VatDeductionSupplierDto? supplier = suppliers.GetValueOrDefault(invoice.ThirdId);
            decimal invoiceAmount = invoice.Totals.NetToPay;
            // Invoices with a net to pay of zero or less, or with no VAT breakdown, give no line;
            // this also keeps the division below from dividing by zero.
            if (invoiceAmount <= 0m || invoice.Totals.VatDetails.Count == 0)
            {
                continue;
            }

            // The share is capped at 1: paying 400 on an invoice of 1 000 gives 0.4, and an
            // overpayment of 1 200 still gives 1.
            decimal share = Math.Min(1m, allocation.Amount / invoiceAmount);
            List<VatDetail> rates = invoice.Totals.VatDetails.Where(v => v.VatAmount != 0m || v.BaseAmount != 0m).ToList();

            decimal allocatedBase = Round(invoice.Totals.VatDetails.Sum(v => v.BaseAmount) * share);
            decimal allocatedVat = Round(invoice.Totals.VatAmount * share);

            for (int index = 0; index < rates.Count; index++)
            {
                bool last = index == rates.Count - 1;
                decimal baseAmount = last ? allocatedBase : Round(rates[index].BaseAmount * share);
                decimal vatAmount = last ? allocatedVat : Round(rates[index].VatAmount * share);
                allocatedBase -= baseAmount;
                allocatedVat -= vatAmount;

                // Numbers run from 1 across all invoices in payment-date order, and a blank
                // reference falls back to the invoice number.
                lines.Add(new VatDeductionLineDto(
                    lines.Count + 1,
                    string.IsNullOrWhiteSpace(invoice.Reference) ? invoice.Number : invoice.Reference,
                    Designation(invoice),
                    baseAmount,
                    vatAmount,
                    baseAmount + vatAmount,
                    supplier?.TaxIdentifier,
                    supplier?.Name ?? string.Empty,
                    supplier?.Ice,
                    rates[index].Rate,
                    PaymentModeCode(allocation.MethodName),
                    allocation.PaymentDate,
                    invoice.Date));
            }
        }

        // Missing identifiers of the suppliers whose invoices are in the statement.
        foreach (VatDeductionSupplierDto supplier in suppliers.Values.Where(s => invoices.Values.Any(i => i.ThirdId == s.Id)).OrderBy(s => s.Name))
        {
            // Each blank identifier adds its own warning, so a supplier missing both gets two.
            if (string.IsNullOrWhiteSpace(supplier.TaxIdentifier))
            {
                warnings.Add($"Fournisseur {supplier.Name} : identifiant fiscal (IF) manquant.");
            }

            if (string.IsNullOrWhiteSpace(supplier.Ice))
            {
                warnings.Add($"Fournisseur {supplier.Name} : ICE manquant.");
            }
        }

        warnings.AddRange(CashLimitWarnings(lines));

        // A value outside 0 to 100 throws, so no statement is returned even though the lines are
        // already built.
        if (query.Prorata < 0m || query.Prorata > 100m)
        {
            throw new DomainException("Le prorata de déduction est un pourcentage entre 0 et 100.");
        }

        return new VatDeductionStatementDto(
            company?.IfNumber, query.Year, query.Period, query.Regime, query.Prorata, from, to, lines, warnings);
    }

    /// <summary>Warns about cash paid to one supplier above 5 000 DH a day or 50 000 DH a month.</summary>
    private static IEnumerable<string> CashLimitWarnings(IReadOnlyList<VatDeductionLineDto> lines)
    {
        // Code 1 is cash as given by PaymentModeCode; the sums use line totals including VAT and
        // warn only when strictly above the limit, so exactly 5 000 in one day gives no warning.
        List<VatDeductionLineDto> cash = lines.Where(l => l.PaymentModeCode == 1).ToList();
        foreach (IGrouping<(string Supplier, DateOnly Date), VatDeductionLineDto> byDay in
            cash.GroupBy(l => (l.SupplierName, l.PaymentDate)).Where(g => g.Sum(l => l.TotalAmount) > 5_000m))
        {
            yield return $"Espèces : {byDay.Sum(l => l.TotalAmount):N2} DH payés le {byDay.Key.Date:dd/MM/yyyy} à {byDay.Key.Supplier} (plus de 5 000 DH par jour).";
        }

        // A month is keyed by supplier name, year and month, so the same payments can appear in
        // both a daily and a monthly warning.
        foreach (IGrouping<(string Supplier, int Year, int Month), VatDeductionLineDto> byMonth in
            cash.GroupBy(l => (l.SupplierName, l.PaymentDate.Year, l.PaymentDate.Month)).Where(g => g.Sum(l => l.TotalAmount) > 50_000m))
        {
            yield return $"Espèces : {byMonth.Sum(l => l.TotalAmount):N2} DH payés en {byMonth.Key.Month:00}/{byMonth.Key.Year} à {byMonth.Key.Supplier} (plus de 50 000 DH par mois).";
        }
    }

    private static (DateOnly From, DateOnly To) Period(GetVatDeductionsQuery query)
    {
        // A year outside 2000 to 2100 is rejected before the regime is read.
        if (query.Year < 2000 || query.Year > 2100)
        {
            throw new DomainException("Année invalide.");
        }

        switch (query.Regime)
        {
            case 1:
                if (query.Period < 1 || query.Period > 12)
                {
                    throw new DomainException("En régime mensuel, la période est le mois (1 à 12).");
                }
                DateOnly start = new DateOnly(query.Year, query.Period, 1);
                // Taking the first of the next month minus one day gives the real month end,
                // including February in leap years.
                return (start, start.AddMonths(1).AddDays(-1));
            case 2:
                if (query.Period < 1 || query.Period > 4)
                {
                    throw new DomainException("En régime trimestriel, la période est le trimestre (1 à 4).");
                }
                // Quarter q starts in month 3(q-1)+1: quarter 2 runs from the first of April to
                // June 30.
                DateOnly first = new DateOnly(query.Year, (query.Period - 1) * 3 + 1, 1);
                return (first, first.AddMonths(3).AddDays(-1));
            default:
                throw new DomainException("Régime inconnu : 1 = mensuel, 2 = trimestriel.");
        }
    }

    private static string Designation(CommercialDocument invoice)
    {
        // An invoice with no lines is labelled Achats, more than one line adds et autres to the
        // first designation, and the result is cut to 100 characters.
        string first = invoice.Lines.FirstOrDefault()?.Designation ?? "Achats";
        string designation = invoice.Lines.Count > 1 ? first + " et autres" : first;
        return designation.Length <= 100 ? designation : designation.Substring(0, 100);
    }

    /// <summary>Payment method code: 1 espèces, 2 chèque, 3 prélèvement, 4 virement, 5 effet, 6 compensation, 7 autre.</summary>
    public static int PaymentModeCode(string methodName)
    {
        // A null name becomes empty and ends at 7; the checks run in order and the first keyword
        // found wins, so Chèque gives 2 once lowercased.
        string name = (methodName ?? string.Empty).ToLowerInvariant();
        if (name.Contains("esp") || name.Contains("caisse") || name.Contains("cash"))
        {
            return 1;
        }

        if (name.Contains("chèq") || name.Contains("cheq"))
        {
            return 2;
        }

        if (name.Contains("prél") || name.Contains("prel"))
        {
            return 3;
        }

        if (name.Contains("vir"))
        {
            return 4;
        }

        if (name.Contains("effet") || name.Contains("lcn") || name.Contains("traite"))
        {
            return 5;
        }

        if (name.Contains("compens"))
        {
            return 6;
        }

        return 7;
    }

    private static decimal Round(decimal amount)
    {
        // Two decimals, with midpoints rounded away from zero: 33.335 becomes 33.34.
        return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
    }
}
