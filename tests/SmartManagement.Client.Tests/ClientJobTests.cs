/*
 * Runs each client job twice, once in remote mode against the API and once in local mode in
 * memory, through the same service interfaces the WPF client resolves from ClientHarness. Each
 * theory starts its own harness. Helpers on the harness create companies, customers, products,
 * documents and a cash payment method, and the test then drives the services and asserts on what
 * they return. Because both modes share one body of steps and assertions, a difference in
 * behaviour between them fails the same check.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Client.Tests;

/// <summary>One job a test through the client's own services, remote against the API and local in memory.</summary>
public class ClientJobTests
{
    /// <summary>
    /// Both inline cases run the same steps. This test opens a company itself through the workspace
    /// and then checks that the scope provider follows it.
    /// </summary>
    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Companies_are_created_opened_and_updated_through_the_workspace(ClientMode mode)
    {
        var client = await ClientHarness.StartAsync(mode);
        var (workspace, companies) = (client.Get<IWorkspaceService>(), client.Get<ICompanyService>());
        // The command is positional: sixteen arguments with only the name and one boolean set. It
        // goes straight through the company service rather than the workspace, so this company
        // counts in the sorted list below but is never opened.
        await companies.CreateAsync(new CreateCompanyCommand("Gamma SARL", null, null, null, null, null, null, null, null, null, null, null, null, null, true, null));
        var atlas = await client.CreateCompanyAsync("Atlas SARL");
        Assert.Equal("Beta SARL", (await client.CreateCompanyAsync("Beta SARL")).Name);
        // OpenAsync returns the company it opened, and the scope provider must then report that
        // company's id as current.
        Assert.Equal(atlas.Id, (await workspace.OpenAsync(atlas.Id)).Id);
        Assert.Equal(atlas.Id, client.Get<ICompanyScopeProvider>().CurrentCompanyId);
        // Opening the company must leave exactly one exercice, labelled with the harness's current
        // year.
        Assert.Equal($"{ClientHarness.Today.Year}", Assert.Single(await client.Get<IExerciceService>().GetExercicesAsync()).Label);
        // The update passes the company's existing IceNumber back unchanged and sets a seven-digit
        // value in a later slot. The rename is what the next assertion looks for.
        await companies.UpdateAsync(new UpdateCompanyCommand(atlas.Id, "Atlas SA", null, atlas.IceNumber, null, "1234567", null, null, null, null, null, null, null, null, null, null));
        // Order() sorts the names, so the assertion does not depend on the order the service
        // returns companies in.
        Assert.Equal(["Atlas SA", "Beta SARL", "Gamma SARL"], (await companies.GetCompaniesAsync()).Select(c => c.Name).Order());
        var year = ClientHarness.Today.Year;
        // ThrowsAnyAsync accepts any exception type, so the check holds whichever error either
        // mode raises for this request.
        await Assert.ThrowsAnyAsync<Exception>(() => workspace.CreateAsync(new NewCompanyRequest(
            "Delta SARL", "001234567000089", "", "", $"{year}", new DateTime(year, 12, 31), new DateTime(year, 1, 1))));
        // After the rejected creation the scope must still point to the first company, so a failed
        // creation does not switch the open company.
        Assert.Equal(atlas.Id, client.Get<ICompanyScopeProvider>().CurrentCompanyId);
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Exercice_is_closed_with_its_pending_quote_carried_over(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var exercices = client.Get<IExerciceService>();
        var current = Assert.Single(await exercices.GetExercicesAsync());
        // One quotation for one unit of a fresh product is created and left pending. It is the
        // document the close is expected to carry over.
        await client.DocumentAsync(DocumentType.Quotation, (await client.ThirdAsync(ThirdType.Customer, "Client")).Id, ((await client.ProductAsync("Stylo", 10)).Id, 1));
        Assert.Equal(1, await exercices.GetPendingCountAsync(current.Id));
        // With CarryOverPending true, closing moves the pending quotation into the newly opened
        // exercice named by NextLabel.
        var change = await exercices.CloseAsync(new CloseExerciceCommand(current.Id, CarryOverPending: true, NextLabel: "Suivant"));
        Assert.Equal(1, change.CarriedOverCount);
        // Carrying over again between the same two exercices finds nothing left, so it returns 0
        // rather than copying the quotation a second time.
        Assert.Equal(0, await exercices.CarryOverAsync(current.Id, change.Opened.Id));
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Customers_are_created_updated_imported_and_deleted(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var thirds = client.Get<IThirdService>();
        var customer = await client.ThirdAsync(ThirdType.Customer, "Client Alpha");
        // Most positional fields are null and the address list is empty; the new name is the
        // change the final assertion checks.
        await thirds.UpdateAsync(new UpdateThirdCommand(customer.Id, "Client Alpha SA", ThirdCategory.Root, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, false, null, null, []));
        // A dry run must report Applied false. The same command re-sent through the with
        // expression applies it and creates the imported customer.
        var import = new ImportThirdsCommand(ThirdType.Customer, [new ThirdImportLine(1, null, "Client Importé")], DryRun: true);
        Assert.False((await thirds.ImportAsync(import)).Applied);
        Assert.True((await thirds.ImportAsync(import with { DryRun = false })).Applied);
        await thirds.GetLookupsAsync(ThirdType.Customer);
        // A customer that is created and deleted at once must be missing from the final list,
        // which holds only the renamed and the imported customer.
        await thirds.DeleteAsync((await client.ThirdAsync(ThirdType.Customer, "Éphémère")).Id);
        Assert.Equal(["Client Alpha SA", "Client Importé"], (await thirds.GetThirdsAsync(ThirdType.Customer)).Select(t => t.Name).Order());
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Products_are_created_updated_assigned_imported_and_deleted(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var products = client.Get<IProductService>();
        var pen = await client.ProductAsync("Stylo", 10);
        // The update wraps a full create command carrying every new value, including the
        // designation checked at the end.
        await products.UpdateAsync(new UpdateProductCommand(pen.Id, null, new CreateProductCommand("Stylo bleu", "REF-Stylo", "", "", "", ProductStatus.Active,
            ProductCategory.Standard, null, null, null, null, null, PriceType.WithoutTax, 5m, 0m, 12m, true, null, null, new ProductSpecifications(), "", "")));
        var depot = await client.Get<IParametersService>().SaveWarehouseAsync(new SaveWarehouseCommand(null, "DEP2", "Dépôt 2", null));
        // The default warehouse plus the newly saved depot give the two assignments counted on the
        // next lines.
        var main = (await products.GetWarehousesAsync()).Single(w => w.IsDefault).WarehouseId;
        Assert.True(await products.SaveWarehousesAsync(new SaveProductWarehousesCommand(pen.Id, [main, depot.Id])));
        Assert.Equal(2, (await products.GetWarehousesAsync(pen.Id)).Count(w => w.IsAssigned));
        await products.GetLookupsAsync();
        // One import line with a new reference must create exactly one product.
        var import = await products.ImportAsync(new ImportProductsCommand([new ProductImportLine(1, "IMP-1", "Gomme", SellingPrice: 3m)]));
        Assert.Equal(1, import.Created);
        await products.DeleteAsync((await client.ProductAsync("Éphémère", 1)).Id);
        Assert.Equal(["Gomme", "Stylo bleu"], (await products.GetProductsAsync()).Select(p => p.Designation).Order());
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Stock_is_moved_counted_regularized_and_replenished(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var stock = client.Get<IStockMovementService>();
        var pen = await client.ProductAsync("Stylo", 10, stock: true);
        var warehouse = (await client.Get<IParametersService>().GetWarehousesAsync())[0].Id;
        // An In movement of 50 units at a unit cost of 4 into the first listed warehouse sets up
        // the stock that is counted next.
        await stock.CreateAsync(new CreateStockMovementCommand(DateTime.Today, StockMovementType.In, pen.Id, warehouse, 50m, 4m, null, "Stock initial", null));
        Assert.Equal(50m, Assert.Single(await stock.GetAsync(new GetStockMovementsQuery(Type: StockMovementType.In))).Quantity);
        Assert.Equal(50m, Assert.Single((await stock.GetInventorySheetAsync(warehouse)).Lines).OnHandQuantity);
        // Counting 45 units against the 50 on hand reports one counted line and brings the
        // product's stock down to 45.
        var count = await stock.RegularizeAsync(new RegularizeStockCommand(warehouse, DateTime.Today, "INV-1", [new StockCountLine(pen.Code, 45m)]));
        Assert.Equal(1, count.CountedLines);
        Assert.Equal(45m, (await client.Get<IBrowseService>().GetProductAsync(pen.Id))!.Stock);
        await stock.GetReplenishmentAsync();
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Counter_sale_invoices_and_pays_at_once(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var counter = client.Get<ICounterService>();
        var pen = await client.ProductAsync("Stylo", 10);
        var cash = await client.CashAsync();
        Assert.Equal(cash.Id, Assert.Single((await counter.GetLookupsAsync()).PaymentMethods).Id);
        // Three units are sold with 50 received. The assertion expects 30 to pay, so the change is
        // 50 − 30 = 20.
        var sale = await counter.RecordSaleAsync(new RecordCounterSaleCommand(null, [new SaveCommercialDocumentLine(null, pen.Id, 3m)], cash.Id, 50m));
        Assert.Equal((30m, 20m), (sale.NetToPay, sale.Change));
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Search_browse_and_pickers_find_what_was_entered(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var browse = client.Get<IBrowseService>();
        var customer = await client.ThirdAsync(ThirdType.Customer, "Client Alpha");
        var pen = await client.ProductAsync("Stylo", 10);
        Assert.Equal("Stylo", (await browse.SearchAsync("Stylo"))[0].Title);
        // The paged search "Sty" matches only the one product created here.
        Assert.Equal(1, (await browse.GetProductsAsync(new BrowseProductsQuery(new PageRequest(Search: "Sty")))).TotalCount);
        Assert.Equal(1, (await browse.GetThirdsAsync(new BrowseThirdsQuery(new PageRequest(), ThirdType.Customer))).TotalCount);
        await browse.GetDocumentsAsync(new BrowseDocumentsQuery(new PageRequest(), ThirdType.Customer));
        Assert.Equal(pen.Id, Assert.Single(await browse.SearchProductsAsync(new SearchProductsQuery("Sty"))).Id);
        Assert.Equal(customer.Id, Assert.Single(await browse.SearchThirdsAsync(new SearchThirdsQuery(ThirdType.Customer, "Alpha"))).Id);
        Assert.Equal("Client Alpha", (await browse.GetThirdAsync(customer.Id))!.Name);
        // An unknown id returns null instead of throwing.
        Assert.Null(await browse.GetProductAsync(Guid.NewGuid()));
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Parameters_lists_are_saved_listed_and_deleted(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var parameters = client.Get<IParametersService>();
        var family = await parameters.SaveItemAsync(new SaveReferenceDataItemCommand(null, "ProductFamily", "PAP", "Papeterie", null));
        Assert.Equal("Papeterie", Assert.Single(await parameters.GetItemsAsync("ProductFamily")).Label);
        await parameters.DeleteItemAsync(family.Id);
        var term = await parameters.SavePaymentTermAsync(new SavePaymentTermCommand(null, "30 jours", 30));
        Assert.Equal(term.Id, Assert.Single(await parameters.GetPaymentTermsAsync()).Id);
        await parameters.DeletePaymentTermAsync(term.Id);
        // Once the cash method is deleted the list is empty, so the company has no other payment
        // method to start with.
        await parameters.DeletePaymentMethodAsync((await client.CashAsync()).Id);
        Assert.Empty(await parameters.GetPaymentMethodsAsync());
        await parameters.DeleteWarehouseAsync((await parameters.SaveWarehouseAsync(new SaveWarehouseCommand(null, "DEP2", "Dépôt 2", null))).Id);
        // The saved depot is deleted again, which leaves a single warehouse.
        Assert.Single(await parameters.GetWarehousesAsync());
        var rate = await parameters.SaveCommissionRateAsync(new SaveCommissionRateCommand(null, null, null, 5m));
        Assert.Equal(5m, Assert.Single((await parameters.GetCommissionRatesAsync()).Rates).Rate);
        await parameters.DeleteCommissionRateAsync(rate.Id);
        var promotion = await parameters.SavePromotionAsync(new SavePromotionCommand(null, "Printemps", ClientHarness.Today, ClientHarness.Today, null, null, null, 10m));
        Assert.Equal(promotion.Id, Assert.Single((await parameters.GetPromotionsAsync()).Promotions).Id);
        await parameters.DeletePromotionAsync(promotion.Id);
        // Saving a prefix returns the next number as the prefix, a dash and a six-digit sequence
        // that starts at 1.
        Assert.Equal("FAC-000001", (await parameters.SaveNumberingPrefixAsync(new SaveNumberingPrefixCommand(NumberingType.CustomerInvoice, "FAC"))).NextNumber);
        Assert.Contains(await parameters.GetNumberingSettingsAsync(), n => n.NextNumber == "FAC-000001");
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Accounts_are_saved_reset_and_change_their_password(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var (accounts, session) = (client.Get<IAccountService>(), client.Get<SecuritySession>());
        // A new active account without admin rights and without companies is listed after the
        // existing admin account.
        var user = await accounts.SaveAsync(new SaveAccountRequest(null, "compta", false, false, true, []));
        Assert.Equal(["admin", "compta"], (await accounts.ListAsync()).Select(a => a.UserName));
        // After the reset the account's password is 123456. The login below relies on that value.
        await accounts.ResetPasswordAsync(user.Id);
        // Putting the token on the shared SecuritySession makes every following call run as this
        // account.
        session.Token = (await accounts.LoginAsync(new LoginRequest("compta", "123456"))).Token;
        // The password change applies to the account of the current session, not to admin.
        await accounts.ChangePasswordAsync(new ChangePasswordRequest("123456", "neuf"));
        Assert.Equal(user.Id, (await accounts.CurrentAsync()).Id);
        await accounts.LogoutAsync();
        // After logging out, only the new password is tried, and the login succeeds.
        Assert.Equal("compta", (await accounts.LoginAsync(new LoginRequest("compta", "neuf"))).Account.UserName);
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Audit_log_lists_the_commands_of_the_session(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        await client.ThirdAsync(ThirdType.Customer, "Client Alpha");
        // Filtering today's entries on the text CreateThird must find exactly the one command just
        // run, recorded under admin.
        var entry = Assert.Single(await client.Get<IAuditService>().GetAsync(ClientHarness.Today, ClientHarness.Today, "CreateThird"));
        Assert.Equal("admin", entry.UserName);
    }

    [Theory, InlineData(ClientMode.Remote), InlineData(ClientMode.Local)]
    public async Task Company_is_backed_up_previewed_and_restored(ClientMode mode)
    {
        var client = await ClientHarness.StartInCompanyAsync(mode);
        var archive = client.Get<ICompanyArchiveService>();
        var customer = await client.ThirdAsync(ThirdType.Customer, "Client Alpha");
        // The backup is taken while the one customer still exists.
        var backup = await archive.BackupCompanyAsync();
        await client.Get<IThirdService>().DeleteAsync(customer.Id);
        // The preview reads the backup content, so it still counts one third even though the
        // customer has just been deleted.
        Assert.Equal(1, (await archive.PreviewRestoreAsync(backup.Content)).Backup.ThirdCount);
        Assert.Equal("Atlas SARL", (await archive.RestoreCompanyAsync(backup.Content)).Name);
        // Restoring brings the deleted customer back; GetThirdsAsync(null) lists thirds of every
        // type.
        Assert.Equal("Client Alpha", Assert.Single(await client.Get<IThirdService>().GetThirdsAsync(null)).Name);
    }
}
