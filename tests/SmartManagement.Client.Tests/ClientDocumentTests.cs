/*
 * Drives the document service and the payment, report, dashboard, accounting and reminder services
 * it feeds, through the same interfaces in both client modes. Each test starts its own harness
 * already inside a company, creates thirds, products and documents through the harness helpers,
 * and then moves the documents through validation, transfer, settlement or reminders before
 * checking totals and listings. Products get no VAT id except in the supplier test, so the amounts
 * in these tests are plain quantity × price sums. The invoice from ValidatedInvoiceAsync comes to
 * 40 HT, and most expected amounts below are derived from it.
 */
using System.Text;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Tests;

/// <summary>The document jobs and what they feed (payments, reports, dashboard, accounting, reminders), remote and local.</summary>
public class ClientDocumentTests
{
    /// <summary>
    /// Each test runs twice, once per ClientMode, and each run gets its own harness, so no state is
    /// shared between the remote and local runs.
    /// </summary>
    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Quote_becomes_a_validated_invoice(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var documents = client.Get<IDocumentService>();
        var customer = await client.ThirdAsync(ThirdType.Customer, "Client Alpha");
        var pen = await client.ProductAsync("Stylo", 10);
        // Three pens at a selling price of 10 each, with no VAT id, are expected to give a net to
        // pay of 3 × 10 = 30 once the quote has been transferred and the invoice validated.
        var quote = await client.DocumentAsync(DocumentType.Quotation, customer.Id, (pen.Id, 3));
        // The quote is validated before it is transferred, and after the transfer its own status
        // is expected to read Transferred.
        await documents.ChangeStatusAsync(quote.Id, DocumentAction.Validate);
        // TransferAsync returns a separate invoice document, which still has to be validated on
        // its own on the next line.
        var invoice = await documents.TransferAsync(quote.Id, DocumentType.CustomerInvoice);
        invoice = await documents.ChangeStatusAsync(invoice.Id, DocumentAction.Validate);
        Assert.Equal((DocumentStatus.Validated, 30m), (invoice.Status, invoice.Totals.NetToPay));
        Assert.Equal(DocumentStatus.Transferred, (await documents.GetDocumentAsync(quote.Id))!.Status);
        Assert.NotEmpty(await documents.GetHistoryAsync(quote.Id));
        // The lookups are not checked; the call only has to complete in both modes.
        await documents.GetLookupsAsync(ThirdType.Customer);
        // A second quote is created and deleted straight away, so the listing below should hold
        // only the transferred quote and its invoice.
        await documents.DeleteAsync((await client.DocumentAsync(DocumentType.Quotation, customer.Id, (pen.Id, 1))).Id);
        // The types are sorted before the comparison, so the order in which the service lists
        // documents does not matter.
        Assert.Equal([DocumentType.Quotation, DocumentType.CustomerInvoice], (await documents.GetDocumentsAsync(ThirdType.Customer)).Select(d => d.Type).Order());
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Delivery_notes_are_grouped_into_one_invoice(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var documents = client.Get<IDocumentService>();
        var customer = await client.ThirdAsync(ThirdType.Customer, "Client Alpha");
        var pen = await client.ProductAsync("Stylo", 10);
        // The notes carry 1 and 2 pens at 10, so the grouped invoice should total (1 + 2) × 10 =
        // 30.
        var notes = new[] { await client.DocumentAsync(DocumentType.GoodDelivery, customer.Id, (pen.Id, 1)), await client.DocumentAsync(DocumentType.GoodDelivery, customer.Id, (pen.Id, 2)) };
        // Each note is validated before the group call.
        foreach (var note in notes)
            await documents.ChangeStatusAsync(note.Id, DocumentAction.Validate);
        Assert.Equal(30m, (await documents.GroupIntoInvoiceAsync(notes.Select(n => n.Id).ToList())).Totals.NetToPay);
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Attachments_are_added_read_and_deleted(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var documents = client.Get<IDocumentService>();
        var order = await client.DocumentAsync(DocumentType.CustomerOrder, (await client.ThirdAsync(ThirdType.Customer, "Client")).Id, ((await client.ProductAsync("Stylo", 10)).Id, 1));
        var added = await documents.AddAttachmentAsync(order.Id, "note.txt", "text/plain", Encoding.UTF8.GetBytes("bonjour"));
        Assert.Equal("note.txt", Assert.Single(await documents.GetAttachmentsAsync(order.Id)).FileName);
        // The stored bytes are expected to read back exactly as the UTF-8 text that was added.
        Assert.Equal("bonjour", Encoding.UTF8.GetString((await documents.GetAttachmentContentAsync(added.Id))!.Content));
        await documents.DeleteAttachmentAsync(added.Id);
        // Once the attachment is deleted, a content lookup by its id is expected to return null
        // rather than throw.
        Assert.Null(await documents.GetAttachmentContentAsync(added.Id));
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Invoice_is_settled_and_an_advance_allocated_then_cancelled(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var (payments, documents) = (client.Get<IPaymentService>(), client.Get<IDocumentService>());
        var (customer, invoice) = await client.ValidatedInvoiceAsync();
        var cash = await client.CashAsync();
        // The single open item is the whole 40 HT invoice, since nothing has been paid yet.
        Assert.Equal(40m, Assert.Single(await payments.GetOpenItemsAsync(customer.Id)).OutstandingAmount);
        // 10 is paid against the invoice directly.
        await payments.SettleAsync(new SettleInvoicesCommand(ThirdType.Customer, customer.Id, ClientHarness.Today, cash.Id, [invoice.Id], 10m, false, null, null));
        // This settlement lists no invoice and passes true where the previous one passed false;
        // its result is the advance that gets allocated next.
        var advance = await payments.SettleAsync(new SettleInvoicesCommand(ThirdType.Customer, customer.Id, ClientHarness.Today, cash.Id, [], 15m, true, null, null));
        // 5 of the 15 advance goes to the invoice, so paid becomes 10 + 5 = 15 and remaining
        // becomes 40 − 15 = 25.
        await documents.AllocatePaymentAsync(advance.Id, invoice.Id, 5m);
        var settled = (await documents.GetPaymentsAsync(invoice.Id))!;
        Assert.Equal((15m, 25m), (settled.PaidAmount, settled.RemainingAmount));
        // The allocation is found through the advance's payment id; cancelling it should bring the
        // remaining back to 40 − 10 = 30.
        await documents.CancelAllocationAsync(advance.Id, settled.Payments.Single(p => p.PaymentId == advance.Id).AllocationId);
        Assert.Equal(30m, (await documents.GetPaymentsAsync(invoice.Id))!.RemainingAmount);
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Reports_and_dashboard_count_the_validated_invoice(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var reports = client.Get<IReportService>();
        var (customer, invoice) = await client.ValidatedInvoiceAsync();
        // The filter runs from yesterday to today, which covers the invoice dated Today.
        var filter = new ReportFilter(ThirdType.Customer, ClientHarness.Today.AddDays(-1), ClientHarness.Today);
        // The invoice has two lines (pens and notebook), so the invoiced-lines report should
        // return two rows.
        Assert.Equal(2, (await reports.GetDocumentLinesAsync(new GetDocumentLinesReportQuery(filter, DocumentLinesReportSource.Invoiced))).Count);
        Assert.Equal(invoice.Number, Assert.Single(await reports.GetInvoicesAsync(new GetInvoicesReportQuery(filter, InvoicesReportScope.Invoicing))).Number);
        // These reports and lookups are not checked; each call only has to complete in both modes.
        await reports.GetPaymentsAsync(new GetPaymentsReportQuery(filter));
        await reports.GetCommissionsAsync(new GetCommissionsReportQuery(filter));
        await reports.GetOrderBacklogAsync(new GetOrderBacklogQuery(filter));
        await reports.GetLookupsAsync();
        // The two products are the pen and the notebook that ValidatedInvoiceAsync created.
        Assert.Equal(2, (await reports.SearchProductsAsync(new SearchProductsQuery())).Count);
        Assert.Equal(customer.Id, Assert.Single(await reports.SearchThirdsAsync(new SearchThirdsQuery(ThirdType.Customer))).Id);

        var dashboard = client.Get<IDashboardService>();
        Assert.Equal(40m, (await dashboard.GetAsync()).Sales.ExerciceRevenue);
        // From and To are both set when the filter is built above, so the null-forgiving reads
        // hold.
        Assert.Equal(40m, (await dashboard.GetChartsAsync(new GetDashboardChartsQuery(filter.From!.Value, filter.To!.Value))).Current.Sales);
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Accounting_export_balances_the_invoice(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var (_, invoice) = await client.ValidatedInvoiceAsync();
        // The export covers today only, which is the invoice's date.
        var export = await client.Get<IAccountingService>().GetExportAsync(new GetAccountingExportQuery(ClientHarness.Today, ClientHarness.Today, AccountingAccounts.Default));
        Assert.Equal(1, export.DocumentCount);
        // Debits on the invoice's piece and the export's total credit should both equal the 40 HT,
        // so the entries balance.
        Assert.Equal((40m, 40m), (export.Entries.Where(e => e.Piece == invoice.Number).Sum(e => e.Debit), export.TotalCredit));
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Paid_supplier_invoice_enters_the_vat_deductions(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        // The 20 % VAT item is saved first so its id can be put on both products of the bill.
        var vat = await client.Get<IParametersService>().SaveItemAsync(new SaveReferenceDataItemCommand(null, "Vat", "TVA20", "TVA 20 %", 20m));
        var (supplier, bill) = await client.ValidatedInvoiceAsync(DocumentType.SupplierInvoice, vat.Id);
        // The settlement passes null where the payment test passed 10m, and it names the bill as
        // the only invoice.
        await client.Get<IPaymentService>().SettleAsync(new SettleInvoicesCommand(ThirdType.Supplier, supplier.Id, ClientHarness.Today, (await client.CashAsync()).Id, [bill.Id], null, false, null, null));
        var statement = await client.Get<IAccountingService>().GetVatDeductionsAsync(new GetVatDeductionsQuery(ClientHarness.Today.Year, ClientHarness.Today.Month, 1));
        // The expected 20 without tax matches 2 × 5 + 1 × 10, using the price / 2 figure that
        // ProductAsync passes beside the selling price, and 20 % of 20 gives the expected 4 of
        // VAT.
        Assert.Equal((20m, 4m), (statement.TotalWithoutTax, statement.Lines.Sum(l => l.VatAmount)));
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Overdue_invoice_is_reminded_and_the_next_level_suggested(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var reminders = client.Get<IReminderService>();
        var (customer, invoice) = await client.ValidatedInvoiceAsync();
        // The check date is 40 days ahead, and at that date the invoice dated today is expected to
        // be overdue for its full 40.
        var asOf = ClientHarness.Today.AddDays(40);
        Assert.Equal(40m, Assert.Single(await reminders.GetCandidatesAsync(asOf)).OverdueAmount);
        // A level-1 letter reminder is recorded for the invoice's 40.
        await reminders.RecordAsync(new RecordPaymentReminderCommand(customer.Id, 1, ReminderChannel.Letter, [invoice.Id], 40m));
        // The same invoice stays a candidate, now with level 2 suggested.
        Assert.Equal(2, Assert.Single(await reminders.GetCandidatesAsync(asOf)).SuggestedLevel);
    }
}
