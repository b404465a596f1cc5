/*
 * Exercises the HTTP routes the client calls, through ApiHarness, on data entered through the API
 * itself. Each test starts its own host, and await using disposes it when the test ends. Bodies
 * are anonymous objects written with the JSON field names the routes expect. Responses come back
 * as JsonElement and are read with the harness extensions Id, Text and Number. Enum values travel
 * as integers in bodies and sometimes as names in query strings. Some tests sign in as another
 * account or switch the open company on the harness, and that changes the identity or scope of
 * every later call made through it.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace SmartManagement.Tests.Api;

/// <summary>One job a test, over HTTP on the routes the client calls, on data entered through the API.</summary>
public class ApiJobTests
{
    /// <summary>
    /// Passing withCompany false starts the host without a company, because account management does
    /// not need one.
    /// </summary>
    [Fact]
    public async Task Accounts_are_saved_listed_reset_and_change_their_password()
    {
        await using var api = await ApiHarness.StartAsync(withCompany: false);
        // No password is sent. The sign-in two lines below shows that a new account starts with
        // 123456.
        var user = await api.Post("api/accounts", new { userName = "compta", isAdmin = false, isSalesperson = false, isActive = true, companies = Array.Empty<object>() });
        Assert.Equal(["admin", "compta"], (await api.Get("api/accounts")).EnumerateArray().Select(a => a.Text("userName")));
        // SignInAsync switches the harness to the new account, so the password change and the
        // logout act on it and not on admin.
        await api.SignInAsync("compta", "123456");
        await api.Post("api/auth/password", new { currentPassword = "123456", newPassword = "neuf" });
        await api.Post("api/auth/logout");
        await api.SignInAsync("compta", "neuf");
        // After signing in with the new password, the me route returns the same id that creation
        // returned.
        Assert.Equal(user.Id(), (await api.Get("api/auth/me")).Id());
        // Only admin resets passwords, so admin signs back in first. The reset restores 123456,
        // which the last sign-in proves.
        await api.SignInAsync("admin", ApiHarness.AdminPassword);
        await api.Post($"api/accounts/{user.Id()}/reset-password");
        await api.SignInAsync("compta", "123456");
    }

    [Fact]
    public async Task Company_is_updated_backed_up_previewed_and_restored()
    {
        await using var api = await ApiHarness.StartAsync();
        // The first listed company is the one the harness set up.
        var company = (await api.Get("api/companies"))[0];
        // Posting a second company is asserted to report the same code as the existing one.
        Assert.Equal(company.Text("code"), (await api.Post("api/companies", ApiHarness.NewCompany("Atlas SARL"))).Text("code"));
        // The id is sent both in the route and in the body.
        await api.Put($"api/companies/{company.Id()}", new { id = company.Id(), name = "Atlas SA", isActive = true, iceNumber = "001234567000089" });
        await api.Third(1, "Client Alpha");
        var backup = await api.Post("api/companies/backup");
        // The backup content is kept as the returned string and sent back as is to the preview and
        // restore routes.
        var content = backup.GetProperty("content").GetString();
        Assert.Equal(1, (await api.Post("api/companies/restore/preview", new { content })).GetProperty("backup").GetProperty("thirdCount").GetInt32());
        // The backup was taken after the rename, so the restored company carries the updated name.
        Assert.Equal("Atlas SA", (await api.Post("api/companies/restore", new { content })).Text("name"));
        // Restoring leaves the one customer entered before the backup as the only third listed.
        Assert.Equal("Client Alpha", Assert.Single((await api.Get("api/thirds")).EnumerateArray()).Text("name"));
    }

    [Fact]
    public async Task Customers_are_created_updated_imported_looked_up_and_deleted()
    {
        await using var api = await ApiHarness.StartAsync();
        var customer = await api.Third(1, "Client Alpha");
        // The PUT sends category 0, isExempt false and an empty address list along with the new
        // name.
        await api.Put($"api/thirds/{customer.Id()}", new { id = customer.Id(), name = "Client Alpha SA", category = 0, isExempt = false, addresses = Array.Empty<object>() });
        var import = new { type = 1, lines = new[] { new { rowNumber = 1, name = "Client Importé" } }, dryRun = true };
        Assert.False((await api.Post("api/thirds/import", import)).GetProperty("applied").GetBoolean());
        // An anonymous type supports with, so the same import is re-sent with only dryRun changed,
        // and this time it applies.
        Assert.True((await api.Post("api/thirds/import", import with { dryRun = false })).GetProperty("applied").GetBoolean());
        await api.Get("api/thirds/lookups?type=Customer");
        await api.Delete($"api/thirds/{(await api.Third(1, "Éphémère")).Id()}");
        // The customer deleted just above is missing; the remaining names are sorted before the
        // comparison.
        Assert.Equal(["Client Alpha SA", "Client Importé"], (await api.Get("api/thirds?type=Customer")).EnumerateArray().Select(t => t.Text("name")).Order());
    }

    [Fact]
    public async Task Exercice_is_closed_with_its_pending_documents_carried_over()
    {
        await using var api = await ApiHarness.StartAsync();
        var current = (await api.Get("api/exercices"))[0];
        // A single pending document of type 0, for one unit, is what the close below carries over.
        await api.Document(0, (await api.Third(1, "Client")).Id(), ((await api.Product("Stylo", 10)).Id(), 1));
        Assert.Equal(1, (await api.Get($"api/exercices/{current.Id()}/pending-count")).GetInt32());
        var change = await api.Post($"api/exercices/{current.Id()}/close", new { carryOverPending = true, nextLabel = "Suivant" });
        Assert.Equal(1, change.GetProperty("carriedOverCount").GetInt32());
        // A second carry-over into the exercice opened by the close finds nothing left and returns
        // 0.
        Assert.Equal(0, (await api.Post($"api/exercices/{current.Id()}/carry-over", new { targetId = change.GetProperty("opened").Id() })).GetInt32());
        // The list shows the new exercice first, then the closed one labelled with the current
        // year.
        Assert.Equal(["Suivant", $"{ApiHarness.Today.Year}"], (await api.Get("api/exercices")).EnumerateArray().Select(e => e.Text("label")));
    }

    [Fact]
    public async Task Products_are_created_updated_assigned_imported_and_deleted()
    {
        await using var api = await ApiHarness.StartAsync();
        var pen = await api.Product("Stylo", 10);
        // The product values are nested under values next to the id, and enums such as status and
        // priceType are sent as integers.
        var values = new { designation = "Stylo bleu", reference = "REF-Stylo", description = "", barCode = "", imagePath = "", status = 0, category = 0, priceType = 1, buyingPrice = 5, logisticsPrice = 0, priceValue = 12, hasStockManagement = true, specifications = new { }, warranty = "", observation = "" };
        await api.Put($"api/products/{pen.Id()}", new { id = pen.Id(), values });
        Assert.Equal("Stylo bleu", (await api.Get($"api/products/{pen.Id()}")).Text("designation"));
        var depot = await api.Post("api/warehouses", new { code = "DEP2", name = "Dépôt 2" });
        // The id of the default warehouse, together with the new depot, makes the two assignments
        // counted below.
        var main = (await api.Get("api/warehouses")).EnumerateArray().First(w => w.GetProperty("isDefault").GetBoolean()).Id();
        // The assignment route answers with a bare JSON boolean.
        Assert.True((await api.Put($"api/products/{pen.Id()}/warehouses", new { productId = pen.Id(), warehouseIds = new[] { main, depot.Id() } })).GetBoolean());
        Assert.Equal(2, (await api.Get($"api/products/{pen.Id()}/warehouses")).EnumerateArray().Count(w => w.GetProperty("isAssigned").GetBoolean()));
        // These routes are only called here; the test asserts nothing about their content.
        await api.Get("api/products/warehouses");
        await api.Get("api/products/lookups");
        await api.Post("api/products/import", new { lines = new[] { new { rowNumber = 1, reference = "IMP-1", designation = "Gomme", sellingPrice = 3 } } });
        // A product that is created and deleted at once must be missing from the final list.
        await api.Delete($"api/products/{(await api.Product("Éphémère", 1)).Id()}");
        Assert.Equal(["Gomme", "Stylo bleu"], (await api.Get("api/products")).EnumerateArray().Select(p => p.Text("designation")).Order());
    }

    [Fact]
    public async Task Documents_are_validated_transferred_grouped_and_deleted()
    {
        await using var api = await ApiHarness.StartAsync();
        // ValidatedInvoiceAsync returns the customer and a validated invoice whose total is
        // asserted to be 40.
        var (customer, invoice) = await api.ValidatedInvoiceAsync();
        Assert.Equal(40m, invoice.GetProperty("totals").Number("totalAmount"));
        var pen = (await api.Get("api/products"))[0].Id();
        var quotation = await api.Document(0, customer.Id(), (pen, 1));
        // The quotation goes through status action 0 and then action 2 before the transfer;
        // transferring it to target 1 must yield a document of type 1.
        await api.Post($"api/documents/{quotation.Id()}/status", new { action = 0 });
        await api.Post($"api/documents/{quotation.Id()}/status", new { action = 2 });
        Assert.Equal(1, (await api.Post($"api/documents/{quotation.Id()}/transfer", new { target = 1 })).GetProperty("type").GetInt32());
        // Two documents of type 2 with one and two units are created, then each gets status action
        // 0 so they can be grouped.
        var notes = new[] { await api.Document(2, customer.Id(), (pen, 1)), await api.Document(2, customer.Id(), (pen, 2)) };
        foreach (var note in notes)
            await api.Post($"api/documents/{note.Id()}/status", new { action = 0 });
        // Grouping the two documents into one invoice covers three units, and the total is
        // asserted to be 30.
        Assert.Equal(30m, (await api.Post("api/documents/group-invoice", new { sourceIds = notes.Select(n => n.Id()) })).GetProperty("totals").Number("totalAmount"));
        // A quotation is created and deleted straight away, so the count of six customer documents
        // does not include it.
        await api.Delete($"api/documents/{(await api.Document(0, customer.Id(), (pen, 1))).Id()}");
        Assert.Equal(6, (await api.Get("api/documents?side=Customer")).GetArrayLength());
        Assert.Equal(invoice.Text("number"), (await api.Get($"api/documents/{invoice.Id()}")).Text("number"));
        await api.Get($"api/documents/{quotation.Id()}/history");
        // No payment has been recorded, so the remaining amount equals the full invoice total of
        // 40.
        Assert.Equal(40m, (await api.Get($"api/documents/{invoice.Id()}/payments")).Number("remainingAmount"));
        await api.Get("api/documents/lookups?side=Customer");
    }

    [Fact]
    public async Task Attachments_are_added_listed_downloaded_and_deleted()
    {
        await using var api = await ApiHarness.StartAsync();
        var order = await api.Document(1, (await api.Third(1, "Client")).Id(), ((await api.Product("Stylo", 10)).Id(), 1));
        // System.Text.Json writes a byte array as a base64 string, and the download route returns
        // content that is read back with GetBytesFromBase64.
        var added = await api.Post($"api/documents/{order.Id()}/attachments", new { fileName = "note.txt", contentType = "text/plain", content = Encoding.UTF8.GetBytes("bonjour") });
        Assert.Equal("note.txt", Assert.Single((await api.Get($"api/documents/{order.Id()}/attachments")).EnumerateArray()).Text("fileName"));
        Assert.Equal("bonjour", Encoding.UTF8.GetString((await api.Get($"api/attachments/{added.Id()}")).GetProperty("content").GetBytesFromBase64()));
        await api.Delete($"api/attachments/{added.Id()}");
        // Raw gives access to the status code, which must be 404 once the attachment has been
        // deleted.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await api.Raw(HttpMethod.Get, $"api/attachments/{added.Id()}")).StatusCode);
    }

    [Fact]
    public async Task Parameters_lists_are_saved_listed_and_deleted()
    {
        await using var api = await ApiHarness.StartAsync();
        // Each route gets a save, a lookup of the saved id in its list and a delete at the route
        // followed by the id.
        foreach (var (url, body) in new (string, object)[]
        {
            ("api/reference-data", new { type = "ProductFamily", code = "PAP", label = "Papeterie" }),
            ("api/payment-terms", new { name = "30 jours", days = 30 }),
            ("api/payment-methods", new { name = "Chèque", isActive = true }),
            ("api/commission-rates", new { rate = 5 }),
            ("api/promotions", new { name = "Printemps", startDate = ApiHarness.Today, endDate = ApiHarness.Today, discountRate = 10 }),
        })
        {
            var saved = await api.Post(url, body);
            // Reference data is listed per type, so that route needs the type in its query.
            var list = await api.Get(url == "api/reference-data" ? url + "?type=ProductFamily" : url);
            // The check looks for the id in the raw JSON text, which works for every list shape
            // without parsing each one.
            Assert.Contains(saved.Id().ToString(), list.ToString());
            await api.Delete($"{url}/{saved.Id()}");
        }
        // With initialSequence 100, the next sequence reported is 100 itself, so the first number
        // used is the initial one.
        Assert.Equal(100, (await api.Post("api/numbering-policies", new { documentType = 10, prefix = "DV", initialSequence = 100 })).GetProperty("nextSequence").GetInt32());
        // Type 13 with prefix FAC gives FAC-000001 as the next number, and the settings list shows
        // it.
        Assert.Equal("FAC-000001", (await api.Post("api/numbering-settings", new { type = 13, prefix = "FAC" })).Text("nextNumber"));
        Assert.Contains("FAC-000001", (await api.Get("api/numbering-settings")).ToString());
        await api.Get("api/numbering-policies");
    }

    [Fact]
    public async Task Stock_is_moved_counted_regularized_and_replenished()
    {
        await using var api = await ApiHarness.StartAsync();
        var pen = await api.Product("Stylo", 10);
        // StockIn puts 50 units of the product in stock; the type=In query finds that single
        // movement.
        await api.StockIn(pen.Id(), 50);
        var warehouse = (await api.Get("api/warehouses"))[0].Id();
        Assert.Equal(50m, Assert.Single((await api.Get("api/stock-movements?type=In")).EnumerateArray()).Number("quantity"));
        Assert.Equal(50m, (await api.Get($"api/products/{pen.Id()}/inventory-balances"))[0].Number("onHandQuantity"));
        await api.Get($"api/stock-inventory/{warehouse}");
        // The count is matched by product code. Counting 45 against 50 on hand reports one counted
        // line and lowers the balance to 45.
        var count = await api.Post("api/stock-inventory/regularizations", new { warehouseId = warehouse, date = DateTime.Today, lines = new[] { new { productCode = pen.Text("code"), countedQuantity = 45 } } });
        Assert.Equal(1, count.GetProperty("countedLines").GetInt32());
        Assert.Equal(45m, (await api.Get($"api/products/{pen.Id()}/inventory-balances"))[0].Number("onHandQuantity"));
        // A type 2 movement of 5 units is sent with a unit cost of 9 and the reason "Casse".
        await api.Post("api/stock-movements", new { date = DateTime.Today, type = 2, productId = pen.Id(), warehouseId = warehouse, quantity = 5, unitCost = 9m, reason = "Casse" });
        // The recorded Out movement carries a unit cost of 4, not the 9 that was sent, and the
        // reason shows up as its description.
        Assert.Equal(4m, (await api.Get("api/stock-movements?type=Out")).EnumerateArray().Single(m => m.Text("description") == "Casse").Number("unitCost"));
        await api.Get("api/stock-replenishment");
    }

    [Fact]
    public async Task Counter_sale_invoices_and_pays_at_once()
    {
        await using var api = await ApiHarness.StartAsync();
        var pen = await api.Product("Stylo", 10);
        // Ten units are stocked so the sale of three can be served.
        await api.StockIn(pen.Id(), 10);
        var cash = await api.Post("api/payment-methods", new { name = "Espèces", isActive = true });
        Assert.Equal(cash.Id(), (await api.Get("api/counter/lookups")).GetProperty("paymentMethods")[0].Id());
        var sale = await api.Post("api/counter/sales", new { lines = new[] { new { productId = pen.Id(), quantity = 3 } }, paymentMethodId = cash.Id(), amountReceived = 50 });
        // Three units are sold with 50 received. The assertion expects 30 to pay, so the change is
        // 50 − 30 = 20.
        Assert.Equal((30m, 20m), (sale.Number("netToPay"), sale.Number("change")));
    }

    [Fact]
    public async Task Search_browse_and_lookups_find_what_was_entered()
    {
        await using var api = await ApiHarness.StartAsync();
        var customer = await api.Third(1, "Client Alpha");
        await api.Product("Stylo", 10);
        // These query strings spell out every parameter, empty ones included, in the form the
        // client sends them.
        Assert.Equal("Stylo", (await api.Get("api/search?text=Stylo&take=6"))[0].Text("title"));
        Assert.Equal(1, (await api.Get("api/products/page?pageNumber=1&pageSize=10&search=&sortBy=&descending=False&status=")).GetProperty("totalCount").GetInt32());
        Assert.Equal(1, (await api.Get("api/thirds/page?pageNumber=1&pageSize=10&type=Customer")).GetProperty("totalCount").GetInt32());
        await api.Get("api/documents/page?side=Customer&type=&status=&exerciceId=");
        Assert.Equal("Stylo", (await api.Get("api/products/search?search=Sty&id=&exactBarcode=False&stockOnly=False"))[0].Text("designation"));
        Assert.Equal(customer.Id(), (await api.Get("api/thirds/search?type=Customer&search=Alpha&id=&rootOnly=False&excludeId="))[0].Id());
        Assert.Equal("Client Alpha", (await api.Get($"api/thirds/{customer.Id()}")).Text("name"));
    }

    [Fact]
    public async Task Paged_lists_search_and_sort_the_whole_file_and_show_the_city()
    {
        await using var api = await ApiHarness.StartAsync();
        await api.Product("Stylo", 10);
        await api.Product("Cahier", 20);
        foreach (var (name, city) in new[] { ("Client Beta", "Casablanca"), ("Client Alpha", "Rabat") })
            await api.Post("api/thirds", new { type = 1, name, category = 0, isExempt = false, addresses = new[] { new { label = "Siège", line1 = "1 rue", city, country = "Maroc", type = 0 } } });
        var customer = (await api.Get("api/thirds/page?type=Customer&search=Alpha")).GetProperty("items")[0].Id();
        // Two documents of type 0 for the same customer, sent without lines, so the search by
        // number must pick out one of them.
        var quotations = new[] { await api.Document(0, customer), await api.Document(0, customer) };

        Assert.Equal(["Stylo"], (await api.Get("api/products/page?search=Sty")).GetProperty("items").EnumerateArray().Select(p => p.Text("designation")));
        // Sorting by designation gives Cahier then Stylo ascending, and the reverse descending.
        foreach (var (descending, designations) in new[] { (false, new[] { "Cahier", "Stylo" }), (true, ["Stylo", "Cahier"]) })
            Assert.Equal(designations, (await api.Get($"api/products/page?sortBy=Designation&descending={descending}")).GetProperty("items").EnumerateArray().Select(p => p.Text("designation")));
        var byCity = (await api.Get("api/thirds/page?type=Customer&sortBy=City&descending=true")).GetProperty("items").EnumerateArray();
        // Descending by city puts Rabat before Casablanca, so Client Alpha comes first; each city
        // is read from the first address.
        Assert.Equal(["Client Alpha:Rabat", "Client Beta:Casablanca"], byCity.Select(t => $"{t.Text("name")}:{t.GetProperty("addresses")[0].Text("city")}"));
        // Searching by the second quotation's number must return that quotation alone.
        var found = (await api.Get($"api/documents/page?side=Customer&search={quotations[1].Text("number")}")).GetProperty("items");
        Assert.Equal(quotations[1].Id(), Assert.Single(found.EnumerateArray()).Id());
    }

    [Fact]
    public async Task A_cancelled_payment_no_longer_settles_its_invoice()
    {
        await using var api = await ApiHarness.StartAsync();
        var (customer, invoice) = await api.ValidatedInvoiceAsync();
        var cash = await api.Post("api/payment-methods", new { name = "Espèces", isActive = true });
        // A payment of 50 is recorded in the invoice's exercice, validated, and then 40 of it is
        // allocated to the invoice.
        var payment = await api.Post("api/payments", new { type = 0, number = "ENC-1", date = DateTime.Today, thirdId = customer.Id(), exerciceId = invoice.GetProperty("exerciceId").GetGuid(), paymentMethodId = cash.Id(), amount = 50 });
        await api.Post($"api/payments/{payment.Id()}/validate");
        await api.Post($"api/payments/{payment.Id()}/allocations", new { documentId = invoice.Id(), amount = 40 });
        await api.Post($"api/payments/{payment.Id()}/cancel");
        // Once the payment is cancelled, the full 40 is outstanding again and the invoice status
        // reads 1.
        Assert.Equal(40m, (await api.Get($"api/documents/{invoice.Id()}/payments")).Number("remainingAmount"));
        Assert.Equal(1, (await api.Get($"api/documents/{invoice.Id()}")).GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task Order_backlog_names_the_salesperson_and_values_what_is_left_to_deliver()
    {
        await using var api = await ApiHarness.StartAsync();
        // The account is flagged as a salesperson, and its full name is what the backlog report
        // shows.
        var seller = await api.Post("api/accounts", new { userName = "vendeur", fullName = "Karim Vendeur", isAdmin = false, isSalesperson = true, isActive = true, companies = Array.Empty<object>() });
        var customer = await api.Third(1, "Client");
        var box = await api.Product("Carton", 80);
        await api.StockIn(box.Id(), 30);
        // An order for 30 units of a product created at 80, linked to the seller through
        // commercialId.
        var order = await api.Post("api/documents", new { type = 1, date = ApiHarness.Today, thirdId = customer.Id(), commercialId = seller.Id(), discount = 0, retentionRate = 0, lines = new[] { new { productId = box.Id(), quantity = 30 } } });
        await api.Post($"api/documents/{order.Id()}/status", new { action = 0 });
        var delivery = await api.Post($"api/documents/{order.Id()}/transfer", new { target = 2 });
        // The delivery made by the transfer is posted again with its own id and line id, which
        // edits its quantity down to 20 before it is validated.
        await api.Post("api/documents", new { id = delivery.Id(), type = 2, date = ApiHarness.Today, thirdId = customer.Id(), discount = 0, retentionRate = 0, lines = new[] { new { id = delivery.GetProperty("lines")[0].Id(), productId = box.Id(), quantity = 20 } } });
        await api.Post($"api/documents/{delivery.Id()}/status", new { action = 0 });
        var row = Assert.Single((await api.Post("api/reports/order-backlog", new { filter = new { side = 1, from = ApiHarness.Today, to = ApiHarness.Today } })).EnumerateArray());
        // Ten units are left to deliver, and 10 × 80 gives the remaining value of 800.
        Assert.Equal(("Karim Vendeur", 800m), (row.Text("commercialName"), row.Number("remainingAmount")));
    }

    [Fact]
    public async Task Reports_dashboard_and_accounting_count_the_validated_invoice()
    {
        await using var api = await ApiHarness.StartAsync();
        var (_, invoice) = await api.ValidatedInvoiceAsync();
        // The filter covers yesterday and today, so the invoice made today falls inside it.
        var filter = new { side = 1, from = ApiHarness.Today.AddDays(-1), to = ApiHarness.Today };
        // The lines report with source 1 is asserted to return two rows for this data.
        Assert.Equal(2, (await api.Post("api/reports/lines", new { filter, source = 1 })).GetArrayLength());
        Assert.Equal(invoice.Text("number"), (await api.Post("api/reports/invoices", new { filter, scope = 0 }))[0].Text("number"));
        // These reports are only called with the filter; nothing is asserted about their content.
        foreach (var report in new[] { "payments", "commissions", "order-backlog" })
            await api.Post($"api/reports/{report}", new { filter });
        await api.Get("api/reports/lookups");
        Assert.Equal(40m, (await api.Get("api/dashboard")).GetProperty("sales").Number("exerciceRevenue"));
        Assert.Equal(40m, (await api.Post("api/dashboard/charts", new { from = filter.from, to = filter.to })).GetProperty("current").Number("sales"));
        // Each account key the export reads gets the same value, "4".
        var accounts = new[] { "salesJournal", "purchasesJournal", "bankJournal", "cashJournal", "customers", "suppliers", "sales", "purchases", "salesCharges", "purchaseCharges", "vatCollected", "vatDeductible", "salesOtherTaxes", "purchaseOtherTaxes" }.ToDictionary(k => k, k => "4");
        var export = await api.Post("api/accounting/export", new { filter.from, filter.to, accounts });
        // The export entries whose piece is the invoice number have debits that add up to the
        // invoice total of 40.
        Assert.Equal(40m, export.GetProperty("entries").EnumerateArray().Where(e => e.Text("piece") == invoice.Text("number")).Sum(e => e.Number("debit")));
        // The period is the current month, with regime 1 and a prorata of 100; the response must
        // carry the tax identifier 1234567.
        var vat = await api.Get($"api/accounting/vat-deductions?year={filter.to.Year}&period={filter.to.Month}&regime=1&prorata=100");
        Assert.Equal("1234567", vat.Text("taxIdentifier"));
    }

    [Fact]
    public async Task Overdue_invoice_is_a_reminder_candidate_and_its_reminder_is_recorded()
    {
        await using var api = await ApiHarness.StartAsync();
        var (customer, invoice) = await api.ValidatedInvoiceAsync();
        // Forty days ahead, the invoice is asserted to be the single overdue item, with 40 due.
        var asOf = ApiHarness.Today.AddDays(40).ToString("yyyy-MM-dd");
        Assert.Equal(40m, Assert.Single((await api.Get($"api/reminders?asOf={asOf}")).EnumerateArray()).Number("overdueAmount"));
        Assert.True((await api.Post("api/reminders", new { thirdId = customer.Id(), level = 1, channel = 1, documentIds = new[] { invoice.Id() }, amount = 40 })).GetBoolean());
        // After a level 1 reminder has been recorded, the next suggested level is 2.
        Assert.Equal(2, (await api.Get($"api/reminders?asOf={asOf}"))[0].GetProperty("suggestedLevel").GetInt32());
    }

    [Fact]
    public async Task Audit_log_lists_the_commands_of_the_session()
    {
        await using var api = await ApiHarness.StartAsync();
        await api.Third(1, "Client Alpha");
        var day = ApiHarness.Today.ToString("yyyy-MM-dd");
        // The audit route filters on the day and the command text, and it must find exactly the
        // one CreateThird entry, recorded under admin.
        var entry = Assert.Single((await api.Get($"api/audit?from={day}&to={day}&text=CreateThird")).EnumerateArray());
        Assert.Equal("admin", entry.Text("userName"));
    }

    [Fact]
    public async Task Payments_are_settled_registered_allocated_and_cancelled()
    {
        await using var api = await ApiHarness.StartAsync();
        var (customer, invoice) = await api.ValidatedInvoiceAsync();
        var cash = await api.Post("api/payment-methods", new { name = "Espèces", isActive = true });
        // Transferring the invoice to target 4, with a date, leaves the customer one open item of
        // 40.
        await api.Post($"api/documents/{invoice.Id()}/transfer", new { target = 4, date = ApiHarness.Today });
        Assert.Equal(40m, Assert.Single((await api.Get($"api/open-items/{customer.Id()}")).EnumerateArray()).Number("outstandingAmount"));
        var filter = new { side = 1, from = ApiHarness.Today, to = ApiHarness.Today };
        Assert.Equal(40m, Assert.Single((await api.Post("api/reports/invoices", new { filter, scope = 1 })).EnumerateArray()).Number("remainingAmount"));
        // Settling with a manual amount of 10 records a payment against the invoice, which lowers
        // the remaining amount to 30.
        var settled = await api.Post("api/payments/settle", new { side = 1, thirdId = customer.Id(), date = ApiHarness.Today, paymentMethodId = cash.Id(), documentIds = new[] { invoice.Id() }, manualAmount = 10 });
        var exercice = (await api.Get("api/exercices"))[0].Id();
        // A second payment of 15 is recorded but not yet validated or allocated.
        var payment = await api.Post("api/payments", new { type = 0, number = "ENC-1", date = DateTime.Today, thirdId = customer.Id(), exerciceId = exercice, paymentMethodId = cash.Id(), amount = 15 });
        var own = (await api.Get("api/companies")).EnumerateArray().Single().Id();
        // Open switches the company that later calls act on. The customer created next belongs to
        // the second company, and then the original company is reopened.
        api.Open(null);
        api.Open((await api.Post("api/companies", ApiHarness.NewCompany("Autre SARL"))).Id());
        var stranger = await api.Third(1, "Client Autre");
        api.Open(own);
        // Posting a payment for the other company's customer while the original company is open is
        // refused with 400, and the message contains "dossier".
        Assert.Contains("dossier", await api.Refused(HttpStatusCode.BadRequest, HttpMethod.Post, "api/payments", new { type = 0, number = "ENC-2", date = DateTime.Today, thirdId = stranger.Id(), exerciceId = exercice, paymentMethodId = cash.Id(), amount = 15 }));
        await api.Post($"api/payments/{payment.Id()}/validate");
        // Five of the 15 are allocated: 40 − 10 − 5 leaves 25 to pay.
        var allocated = await api.Post($"api/payments/{payment.Id()}/allocations", new { documentId = invoice.Id(), amount = 5 });
        Assert.Equal(25m, (await api.Get($"api/documents/{invoice.Id()}/payments")).Number("remainingAmount"));
        // The allocation is removed before the cancel, and the cancelled payment then reports its
        // status as the text Cancelled.
        await api.Delete($"api/payments/{payment.Id()}/allocations/{allocated.GetProperty("allocations")[0].Id()}");
        Assert.Equal("Cancelled", (await api.Post($"api/payments/{payment.Id()}/cancel")).Text("status"));
        // The cancelled payment must no longer be offered among the payments available for this
        // invoice.
        Assert.DoesNotContain(payment.Id(), (await api.Get($"api/documents/{invoice.Id()}/payments")).GetProperty("availablePayments").EnumerateArray().Select(p => p.GetProperty("paymentId").GetGuid()));
        Assert.Equal(settled.Text("number"), (await api.Get($"api/payments/{settled.Id()}")).Text("number"));
        // The customer keeps two payments in the list: the settled one and the cancelled one.
        Assert.Equal(2, (await api.Get($"api/payments?thirdId={customer.Id()}")).GetArrayLength());
    }
}
