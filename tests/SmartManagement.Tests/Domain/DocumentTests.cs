/*
 * These tests exercise CommercialDocument directly, without the API. A shared Draft helper builds
 * documents with given lines. Each test then checks totals, line validation, status transitions,
 * transfers, grouping of deliveries or payment status. Broken rules are expected as
 * DomainException thrown by the entity methods.
 */
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Tests.Domain;

public class DocumentTests
{
    private static readonly Guid Company = Guid.NewGuid();

    /// <summary>
    /// Each tuple becomes one line with a new product id, no line discount and the given VAT rate.
    /// ReplaceLines runs inside this helper, so a bad line makes the helper itself throw.
    /// </summary>
    internal static CommercialDocument Draft(DocumentType type, params (decimal Quantity, decimal Price, decimal Vat)[] lines)
    {
        var document = new CommercialDocument(Company, type, "N-1", new DateOnly(2026, 3, 1), Guid.NewGuid(), Guid.NewGuid());
        document.ReplaceLines(lines.Select(l => new CommercialDocumentLine(
            Guid.Empty, Guid.NewGuid(), "REF", "Article", l.Quantity, null, l.Price, 0m, null, l.Vat)));
        return document;
    }

    [Fact]
    public void Totals_apply_discount_vat_per_rate_and_retention()
    {
        var document = Draft(DocumentType.CustomerInvoice, (2, 100m, 20m), (1, 50m, 10m));
        // The lines are 2×100 at 20% plus 1×50 at 10%, which is 250, and a 10% discount leaves
        // 225. VAT is taken per rate on the discounted bases: 180×20% = 36 and 45×10% = 4.5, so
        // the total is 265.5. Retention is 50% of the 40.5 VAT, which is 20.25, leaving 245.25 to
        // pay.
        document.SetAdjustments(10m, 50m);

        var totals = document.Totals;
        Assert.Equal(250m, totals.LinesAmount);
        Assert.Equal(225m, totals.WithoutTaxAmount);
        Assert.Equal(36m + 4.5m, totals.VatAmount);
        Assert.Equal(265.5m, totals.TotalAmount);
        Assert.Equal(20.25m, totals.RetentionAmount);
        Assert.Equal(245.25m, totals.NetToPay);
        // The VAT details are expected with the 20% rate before the 10% rate.
        Assert.Equal([20m, 10m], totals.VatDetails.Select(v => v.Rate));
    }

    [Fact]
    public void Lines_are_refused_when_quantity_or_discount_is_out_of_range()
    {
        // A zero quantity is refused while the draft is built; below, a 120% line discount is
        // refused on an existing draft.
        Assert.Throws<DomainException>(() => Draft(DocumentType.Quotation, (0, 10m, 20m)));
        var document = Draft(DocumentType.Quotation, (1, 10m, 20m));
        Assert.Throws<DomainException>(() => document.ReplaceLines([
            new CommercialDocumentLine(Guid.Empty, Guid.NewGuid(), null!, "A", 1, null, 10m, 120m, null, 20m)]));
    }

    [Fact]
    public void Status_changes_follow_the_lifecycle()
    {
        var empty = new CommercialDocument(Company, DocumentType.Quotation, "D-1", new DateOnly(2026, 1, 1), Guid.NewGuid(), Guid.NewGuid());
        // A document with no lines cannot be validated.
        Assert.Throws<DomainException>(empty.Validate);

        var quote = Draft(DocumentType.Quotation, (1, 10m, 20m));
        quote.Validate();
        quote.Accept();
        Assert.Equal(DocumentStatus.Accepted, quote.Status);
        quote.BackToDraft();
        Assert.True(quote.IsDraft);

        var invoice = Draft(DocumentType.CustomerInvoice, (1, 10m, 20m));
        invoice.Validate();
        // Unlike the quotation, a validated invoice cannot go back to draft, be cancelled or have
        // its lines replaced.
        Assert.Throws<DomainException>(invoice.BackToDraft);
        Assert.Throws<DomainException>(invoice.Cancel);
        Assert.Throws<DomainException>(() => invoice.ReplaceLines([]));
    }

    [Fact]
    public void Transfer_carries_lines_and_marks_the_source_transferred()
    {
        var quote = Draft(DocumentType.Quotation, (3, 10m, 20m));
        // A draft quote cannot be transferred, and even once validated it cannot become a supplier
        // order.
        Assert.Throws<DomainException>(() => quote.TransferTo(DocumentType.CustomerOrder, "BC-1", quote.Date, quote.ExerciceId));
        quote.Validate();
        Assert.Throws<DomainException>(() => quote.TransferTo(DocumentType.SupplierOrder, "BCF-1", quote.Date, quote.ExerciceId));

        var order = quote.TransferTo(DocumentType.CustomerOrder, "BC-1", quote.Date, quote.ExerciceId);
        Assert.Equal(DocumentStatus.Transferred, quote.Status);
        Assert.Equal(quote.Id, order.ParentId);
        // The order is a new draft carrying the same lines, so its totals match, and its ParentId
        // links it to the quote.
        Assert.Equal(quote.Totals.NetToPay, order.Totals.NetToPay);
        Assert.True(order.IsDraft);

        // Reverting the transfer leaves the quote in Accepted, not in Validated.
        quote.RevertTransfer();
        Assert.Equal(DocumentStatus.Accepted, quote.Status);
    }

    [Fact]
    public void Grouping_builds_one_invoice_from_validated_deliveries_of_one_third()
    {
        var third = Guid.NewGuid();
        CommercialDocument Delivery(decimal price)
        {
            var d = new CommercialDocument(Company, DocumentType.GoodDelivery, "BL-" + price, new DateOnly(2026, 2, 1), third, Guid.NewGuid());
            d.ReplaceLines([new CommercialDocumentLine(Guid.Empty, Guid.NewGuid(), "R", "A", 1, null, price, 0m, null, 20m)]);
            d.Validate();
            return d;
        }

        var first = Delivery(10m);
        // One delivery alone is refused for grouping, while two validated deliveries of the same
        // third make one invoice.
        Assert.Throws<DomainException>(() => CommercialDocument.GroupIntoInvoice([first], "FA-1", first.Date, first.ExerciceId));

        var invoice = CommercialDocument.GroupIntoInvoice([first, Delivery(30m)], "FA-1", first.Date, first.ExerciceId);
        Assert.Equal(DocumentType.CustomerInvoice, invoice.Type);
        Assert.Equal(2, invoice.Lines.Count);
        // Lines of 10 and 30 at 20% VAT, with no discount or retention, give 40 + 8 = 48.
        Assert.Equal(48m, invoice.Totals.NetToPay);
        Assert.Equal(DocumentStatus.Transferred, first.Status);
    }

    [Fact]
    public void Paid_amounts_set_the_invoice_status()
    {
        var invoice = Draft(DocumentType.CustomerInvoice, (1, 100m, 20m));
        invoice.Validate();

        // The invoice totals 120. ApplyPaidAmount takes the whole amount paid so far, not an
        // increment: 50 gives partially paid, 120 gives paid, and 0 returns the invoice to
        // Validated.
        invoice.ApplyPaidAmount(50m);
        Assert.Equal(DocumentStatus.PartiallyPaid, invoice.Status);
        invoice.ApplyPaidAmount(120m);
        Assert.Equal(DocumentStatus.Paid, invoice.Status);
        Assert.False(invoice.CanReceivePayments);
        invoice.ApplyPaidAmount(0m);
        Assert.Equal(DocumentStatus.Validated, invoice.Status);
        // The second argument covers the 120 on its own, and the status becomes PaidByCredit.
        invoice.ApplyPaidAmount(0m, 120m);
        Assert.Equal(DocumentStatus.PaidByCredit, invoice.Status);
    }
}
