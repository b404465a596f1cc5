/*
 * Runs one business job per test against a freshly started harness, checking both the returned
 * DTOs and what queries read back afterwards. The expected figures follow from the harness
 * builders: a product created at price P puts P / 2 in its first price slot, and documents carry
 * the quantities and prices each test passes.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Tests.Infrastructure;

/// <summary>One job a test, through the handlers and repositories on the in-memory database.</summary>
public class JobTests
{
    [Fact]
    public async Task Company_is_created_with_its_default_warehouse_and_listed()
    {
        var app = await AppHarness.StartAsync();
        // StartAsync already created and selected Atlas SARL, so exactly one company is listed.
        var company = Assert.Single(await app.Send<GetCompaniesQuery, IReadOnlyList<CompanyDto>>(new GetCompaniesQuery()));
        Assert.Equal("Atlas SARL", company.Name);
        // No warehouse is created here, so the single one found comes with the company.
        var warehouse = Assert.Single(await app.Send<GetWarehousesQuery, IReadOnlyList<WarehouseDto>>(new GetWarehousesQuery()));
        Assert.True(warehouse.IsDefault);
    }

    [Fact]
    public async Task Thirds_are_numbered_listed_and_imported()
    {
        var app = await AppHarness.StartAsync();
        var customer = await app.CreateThirdAsync(ThirdType.Customer, "Client Un");
        // The first customer receives code CLI-000001.
        Assert.Equal("CLI-000001", customer.Code);

        // The first entry names the existing code and is counted as an update, the second has no
        // code and is a creation, and the third has an empty name and is rejected.
        var lines = new List<ThirdImportLine> { new(2, "CLI-000001", "Client Un renommé", City: "Rabat"), new(3, null, "Client Deux"), new(4, null, "") };
        // A dry run reports the counts (1, 1, 1) but leaves Applied false, so the same lines can
        // be sent again for real.
        var dryRun = await app.Send<ImportThirdsCommand, ThirdImportResultDto>(new(ThirdType.Customer, lines, DryRun: true));
        Assert.False(dryRun.Applied);
        Assert.Equal((1, 1, 1), (dryRun.Created, dryRun.Updated, dryRun.Rejected));

        var applied = await app.Send<ImportThirdsCommand, ThirdImportResultDto>(new(ThirdType.Customer, lines));
        Assert.True(applied.Applied);
        var thirds = await app.Send<GetThirdsQuery, IReadOnlyList<ThirdDto>>(new GetThirdsQuery(ThirdType.Customer));
        // After the real import the new customer takes the next number, giving two codes in all.
        Assert.Equal(["CLI-000001", "CLI-000002"], thirds.Select(t => t.Code).Order());
        // The update both renamed the customer and gave it one address whose city comes from the
        // imported line.
        Assert.Contains(thirds, t => t.Name == "Client Un renommé" && t.Addresses.Single().City == "Rabat");
    }

    [Fact]
    public async Task Product_is_created_and_read_back()
    {
        var app = await AppHarness.StartAsync();
        var product = await app.CreateProductAsync("Chaise", 100m);
        // The first product receives code ART-000001.
        Assert.Equal("ART-000001", product.Code);
        var read = await app.Send<GetProductByIdQuery, ProductDto?>(new GetProductByIdQuery(product.Id));
        Assert.Equal("Chaise", read!.Designation);
        Assert.Single(await app.Send<GetProductsQuery, IReadOnlyList<ProductDto>>(new GetProductsQuery()));
    }

    [Fact]
    public async Task Quote_becomes_an_invoice_and_the_invoice_is_settled()
    {
        var app = await AppHarness.StartAsync();
        var (customer, quote) = await app.ValidatedDocumentAsync(DocumentType.Quotation, 2m, 100m);
        // Two units at 100 give 200 to pay.
        Assert.Equal(200m, quote.Totals.NetToPay);

        // Transferring the validated quote creates a customer invoice whose number begins with FA.
        var invoice = await app.Send<TransferCommercialDocumentCommand, CommercialDocumentDto>(new(quote.Id, DocumentType.CustomerInvoice));
        Assert.Equal(DocumentType.CustomerInvoice, invoice.Type);
        Assert.StartsWith("FA", invoice.Number);
        invoice = await app.ValidateAsync(invoice.Id);
        var source = await app.Send<GetCommercialDocumentQuery, CommercialDocumentDto?>(new(quote.Id));
        // Once the invoice exists, its source quote is marked Transferred.
        Assert.Equal(DocumentStatus.Transferred, source!.Status);

        var method = await app.PaymentMethodAsync();
        // Settling the invoice by id pays its full 200 and marks it Paid.
        var payment = await app.Send<SettleInvoicesCommand, PaymentDto>(new(ThirdType.Customer, customer.Id, invoice.Date, method.Id, [invoice.Id], null, false, null, null));
        Assert.Equal(200m, payment.Amount);
        var paid = await app.Send<GetCommercialDocumentQuery, CommercialDocumentDto?>(new(invoice.Id));
        Assert.Equal(DocumentStatus.Paid, paid!.Status);
    }

    [Fact]
    public async Task Advance_is_allocated_to_an_invoice_within_what_it_owes()
    {
        var app = await AppHarness.StartAsync();
        var (customer, invoice) = await app.ValidatedDocumentAsync(DocumentType.CustomerInvoice, 1m, 100m);
        var method = await app.PaymentMethodAsync();
        // An empty invoice list with an amount of 300 and true records an unallocated advance of
        // 300.
        var advance = await app.Send<SettleInvoicesCommand, PaymentDto>(new(ThirdType.Customer, customer.Id, invoice.Date, method.Id, [], 300m, true, null, null));

        var allocated = await app.Send<AllocatePaymentCommand, PaymentDto>(new(advance.Id, invoice.Id, 60m));
        // Allocating 60 of the 300 leaves 240 on the advance, and the invoice of 1 × 100 is now
        // partly paid.
        Assert.Equal(240m, allocated.RemainingAmount);
        var document = await app.Send<GetCommercialDocumentQuery, CommercialDocumentDto?>(new(invoice.Id));
        Assert.Equal(DocumentStatus.PartiallyPaid, document!.Status);
        // The invoice still owes 100 − 60 = 40, so allocating 41 exceeds that and throws.
        await Assert.ThrowsAsync<SmartManagement.Domain.Exceptions.DomainException>(
            () => app.Send<AllocatePaymentCommand, PaymentDto>(new(advance.Id, invoice.Id, 41m)));

        // Cancelling the one allocation, whose id is read back from the payment, returns the
        // invoice from PartiallyPaid to Validated.
        await app.Send<CancelPaymentAllocationCommand, PaymentDto>(new(advance.Id, (await app.Send<GetPaymentByIdQuery, PaymentDto?>(new(advance.Id)))!.Allocations.Single().Id));
        document = await app.Send<GetCommercialDocumentQuery, CommercialDocumentDto?>(new(invoice.Id));
        Assert.Equal(DocumentStatus.Validated, document!.Status);
    }

    [Fact]
    public async Task Stock_moves_in_and_out_and_is_regularized_from_a_count()
    {
        var app = await AppHarness.StartAsync();
        var product = await app.CreateProductAsync("Vis", 10m);
        var warehouse = (await app.Send<GetWarehousesQuery, IReadOnlyList<WarehouseDto>>(new GetWarehousesQuery()))[0];
        // 10 units in at a cost of 4, then 3 out as breakage.
        await app.Send<CreateStockMovementCommand, StockMovementDto>(new(DateTime.Today, StockMovementType.In, product.Id, warehouse.Id, 10m, 4m, null, "Réception", null));
        await app.Send<CreateStockMovementCommand, StockMovementDto>(new(DateTime.Today, StockMovementType.Out, product.Id, warehouse.Id, 3m, 0m, null, "Casse", null));

        var balance = Assert.Single(await app.Send<GetInventoryBalancesQuery, IReadOnlyList<InventoryBalanceDto>>(new(product.Id)));
        // 10 − 3 leaves 7 on hand, and the outgoing movement leaves the average cost at 4.
        Assert.Equal((7m, 4m), (balance.OnHandQuantity, balance.AverageCost));
        var sheet = await app.Send<GetInventorySheetQuery, InventorySheetDto>(new(warehouse.Id));
        Assert.Equal(7m, Assert.Single(sheet.Lines).OnHandQuantity);

        // Counting 9 against 7 on hand leaves a gap of 2, covered by a single regularization
        // movement.
        var regularization = await app.Send<RegularizeStockCommand, StockRegularizationDto>(new(warehouse.Id, DateTime.Today, "INV-1", [new StockCountLine(product.Code, 9m)]));
        Assert.Single(regularization.Movements);
        Assert.Equal(9m, (await app.Send<GetProductByIdQuery, ProductDto?>(new(product.Id)))!.Stock);
        // The entry, the exit and the regularization make three movements.
        Assert.Equal(3, (await app.Send<GetStockMovementsQuery, IReadOnlyList<StockMovementListItemDto>>(new GetStockMovementsQuery())).Count);
    }

    [Fact]
    public async Task Invoice_feeds_the_reports_dashboard_and_accounting_export()
    {
        var app = await AppHarness.StartAsync();
        // Three units at 50 make an invoice of 150.
        var (customer, invoice) = await app.ValidatedDocumentAsync(DocumentType.CustomerInvoice, 3m, 50m);

        // The validated, unpaid invoice is the single outstanding row.
        var rows = await app.Send<GetInvoicesReportQuery, IReadOnlyList<InvoiceReportRowDto>>(new(new ReportFilter(ThirdType.Customer), InvoicesReportScope.Outstanding));
        Assert.Equal(invoice.Number, Assert.Single(rows).Number);
        var lines = await app.Send<GetDocumentLinesReportQuery, IReadOnlyList<DocumentLineReportRowDto>>(new(new ReportFilter(ThirdType.Customer), DocumentLinesReportSource.Invoiced));
        Assert.Single(lines);

        var dashboard = await app.Send<GetDashboardQuery, DashboardDto>(new GetDashboardQuery());
        // The same 150 counts as this month's revenue and as receivables, since nothing is paid.
        Assert.Equal((150m, 150m), (dashboard.Sales.MonthRevenue, dashboard.Sales.Receivables));
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The chart period runs from the first of the current month to today, so it covers the
        // invoice dated today.
        var charts = await app.Send<GetDashboardChartsQuery, DashboardChartsDto>(new(new DateOnly(today.Year, today.Month, 1), today));
        Assert.Equal(150m, charts.Current.Sales);
        Assert.Equal(150m, charts.Ageing.Total);

        // The export window from yesterday to today holds the one invoice, whose debits and
        // credits balance at 150.
        var export = await app.Send<GetAccountingExportQuery, AccountingExportDto>(new(today.AddDays(-1), today, AccountingAccounts.Default));
        Assert.Equal(1, export.DocumentCount);
        Assert.Equal(150m, export.TotalDebit);
        Assert.Equal(export.TotalDebit, export.TotalCredit);
    }

    [Fact]
    public async Task Paid_supplier_invoice_enters_the_vat_deduction_statement()
    {
        var app = await AppHarness.StartAsync();
        // Saves a 20 % VAT rate under the Vat reference list, for use on the supplier product.
        var vat = await app.Send<SaveReferenceDataItemCommand, ReferenceDataItemDto>(new(null, "Vat", "TVA20", "TVA 20 %", 20m));
        var (supplier, invoice) = await app.ValidatedDocumentAsync(DocumentType.SupplierInvoice, 1m, 100m, vat.Id);
        // For a supplier invoice the 100 price yields 50 without tax, and 50 plus 20 % gives 60 to
        // pay.
        Assert.Equal(60m, invoice.Totals.NetToPay);
        var method = await app.PaymentMethodAsync();
        await app.Send<SettleInvoicesCommand, PaymentDto>(new(ThirdType.Supplier, supplier.Id, invoice.Date, method.Id, [invoice.Id], null, false, null, null));

        // The statement is asked for the invoice's month; once the invoice is paid it appears as
        // one line of 50 without tax and 10 VAT.
        var statement = await app.Send<GetVatDeductionsQuery, VatDeductionStatementDto>(new(invoice.Date.Year, invoice.Date.Month, 1));
        var line = Assert.Single(statement.Lines);
        Assert.Equal((50m, 10m), (line.WithoutTaxAmount, line.VatAmount));
    }
}
