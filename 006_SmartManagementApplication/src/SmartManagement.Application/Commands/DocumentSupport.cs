/*
 * Holds steps shared by the commercial-document handlers: reserving the next number for a document
 * type, turning submitted lines into priced document lines from the company's catalogue and VAT
 * rates, and finding the fiscal year for a date. Numbering and fiscal-year creation save through
 * the repository they are given, while line building only reads.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

internal static class DocumentSupport
{
    public static async Task<string> ReserveNumberAsync(INumberingPolicyRepository policies, Guid companyId, DocumentType type, CancellationToken cancellationToken)
    {
        // With no stored policy for the type's numbering type, a new one starts at 1 with the
        // type's default prefix and is saved below, so the next call finds it.
        var policy = await policies.GetByDocumentTypeAsync(DocumentTypeRules.NumberingType(type), cancellationToken)
                     ?? new NumberingPolicy(companyId, DocumentTypeRules.NumberingType(type), DocumentTypeRules.DefaultPrefix(type), 1);

        // The number is read before Advance, so the caller gets the current number and the saved
        // policy points at the following one.
        var number = policy.NextNumber();
        policy.Advance();
        await policies.SaveAsync(policy, cancellationToken);

        return number;
    }

    public static async Task<IReadOnlyList<CommercialDocumentLine>> BuildLinesAsync(
        IProductRepository products, Guid companyId, IReadOnlyList<SaveCommercialDocumentLine> lines, Third third,
        Dictionary<Guid, decimal> vatRates, CancellationToken cancellationToken)
    {
        // Products are fetched once for the distinct ids and filtered to the company, so another
        // company's product counts as missing below.
        var catalogue = (await products.ListByIdsAsync(lines.Select(l => l.ProductId).Distinct().ToList(), cancellationToken))
            .Where(p => p.CompanyId == companyId)
            .ToDictionary(p => p.Id);

        var built = new List<CommercialDocumentLine>();
        foreach (var line in lines)
        {
            if (!catalogue.TryGetValue(line.ProductId, out var product))
            {
                throw new DomainException("A line references a product that does not exist.");
            }

            // The line's VAT id overrides the product's; with neither, the rate stays 0 and no
            // lookup happens.
            var vatId = line.VatId ?? product.VatId;
            var vatRate = 0m;
            if (vatId is { } id && !vatRates.TryGetValue(id, out vatRate))
            {
                throw new DomainException($"The VAT rate of '{product.Designation}' does not exist.");
            }

            // Without an explicit price, a customer gets the product's price for its family and
            // quantity, and any other third gets the buying price.
            var unitPrice = line.UnitPrice
                            ?? (third.Type == ThirdType.Customer
                                ? product.GetUnitPrice(third.FamilyId, line.Quantity)
                                : product.Prices.BuyingPrice);

            // A blank reference falls back to the product's reference, then its code, and a blank
            // designation to the product's; the cost price is Cmup when positive, else the
            // catalogue cost price.
            built.Add(new CommercialDocumentLine(
                line.Id ?? Guid.Empty,
                product.Id,
                string.IsNullOrWhiteSpace(line.Reference) ? (product.Reference ?? product.Code) : line.Reference,
                string.IsNullOrWhiteSpace(line.Designation) ? product.Designation : line.Designation,
                line.Quantity,
                product.UnitId,
                unitPrice,
                line.DiscountRate,
                vatId,
                vatRate,
                CostPrice: product.Cmup > 0 ? product.Cmup : product.Prices.CostPrice));
        }

        return built;
    }

    /// <summary>The fiscal year a document dated <paramref name="date"/> belongs to. A tenant
    /// that never defined exercices gets one covering the date, so documents can always be
    /// numbered; a tenant that did define them gets a clear error instead.</summary>
    public static async Task<Exercice> ResolveExerciceAsync(IExerciceRepository exercices, Guid companyId, DateOnly date, CancellationToken cancellationToken)
    {
        var exercice = await exercices.GetByDateAsync(date, cancellationToken);
        if (exercice is not null)
        {
            if (!exercice.IsOpen)
            {
                throw new DomainException($"The fiscal year containing {date:d} is closed.");
            }

            return exercice;
        }

        // A missed lookup is only repaired when no exercices exist at all; otherwise the date
        // falls in a gap.
        if ((await exercices.ListAsync(cancellationToken)).Count > 0)
        {
            throw new DomainException($"No fiscal year contains the date {date:d}.");
        }

        // The created year is the date's calendar year, 1 January to 31 December.
        exercice = new Exercice(companyId, null, new DateTime(date.Year, 1, 1), new DateTime(date.Year, 12, 31));
        await exercices.SaveAsync(exercice, cancellationToken);

        return exercice;
    }
}
