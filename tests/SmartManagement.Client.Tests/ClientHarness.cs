/*
 * Builds the client's dependency container the way the app does, in either remote or local mode,
 * then signs in as the configured administrator before handing the container to the tests. In
 * local mode the application and infrastructure services are registered in process and the
 * database is initialized. In remote mode the security handler's inner handler is pointed at an
 * in-process test server, so the client's HTTP calls reach the API without a network. Login has to
 * come after that wiring, and its token and account are stored on the shared session. The helper
 * methods then create companies, thirds, products, documents, payment methods and a validated 40
 * HT invoice with fixed test values.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Mitenia.Sdk.Licensing;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Remote;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;
using SmartManagement.Infrastructure;

namespace SmartManagement.Client.Tests;

/// <summary>
/// The client's services composed as App composes them: remote against the API started in process, or local on the
/// in-memory database.
/// </summary>
internal sealed class ClientHarness
{
    public required ServiceProvider Services { get; init; }

    /// <summary>
    /// GetRequiredService throws if the type is not registered, so a missing registration fails the
    /// test at once.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<ClientHarness> StartAsync(ClientMode mode)
    {
        // The administrator credentials set here are the ones used for the login below. The
        // templates folder gets a new GUID on each start, so runs do not share templates.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Authentication:AdministratorUserName"] = "admin",
            ["Authentication:AdministratorPassword"] = "Admin@2026",
            ["Reporting:TemplatesFolder"] = Path.Combine(Path.GetTempPath(), "sm-modeles-" + Guid.NewGuid()),
        }).Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton<SecuritySession>();
        // One ClientCompanyScope instance is registered, and both scope interfaces resolve to it.
        // Selecting a company through one interface is therefore seen through the other.
        services.AddSingleton<ClientCompanyScope>();
        services.AddSingleton<ICompanyScopeProvider>(sp => sp.GetRequiredService<ClientCompanyScope>());
        services.AddSingleton<ICompanyScopeSelector>(sp => sp.GetRequiredService<ClientCompanyScope>());
        // Each start gets its own license file path.
        services.AddSingleton(new LicenseActivator(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic")));
        services.AddSingleton<LicenseManager>();
        if (mode == ClientMode.Local)
        {
            services.AddApplicationServices();
            services.AddInfrastructure(configuration);
        }
        // The same client service registrations are used in both modes; only the
        // ConnectionSettings mode differs.
        services.AddWpfServices(new ConnectionSettings(mode, "http://localhost/"));
        var provider = services.BuildServiceProvider();

        // This wiring has to come before the login, which is the first service call.
        if (mode == ClientMode.Local)
            await provider.InitializeInfrastructureAsync();
        else
            provider.GetRequiredService<SecurityHttpHandler>().InnerHandler = new WebApplicationFactory<Program>().Server.CreateHandler();

        var session = provider.GetRequiredService<SecuritySession>();
        // The administrator signs in, and the token and account are stored on the singleton
        // session for the calls that follow.
        var login = await provider.GetRequiredService<IAccountService>().LoginAsync(new LoginRequest("admin", "Admin@2026"));
        session.Token = login.Token;
        session.Account = login.Account;
        return new ClientHarness { Services = provider };
    }

    /// <summary>
    /// Today is read once when the type is initialized, so every date built from it in a run refers
    /// to the same day.
    /// </summary>
    public static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Started, signed in, and in a company created through the workspace with this year's exercice, its card completed
    /// with the fiscal identifiers an invoice needs.
    /// </summary>
    public static async Task<ClientHarness> StartInCompanyAsync(ClientMode mode)
    {
        var client = await StartAsync(mode);
        var company = await client.CreateCompanyAsync("Atlas SARL");
        // The card is updated right after creation, keeping the generated ICE number, phone and
        // email and adding the other identifiers.
        await client.Get<ICompanyService>().UpdateAsync(new UpdateCompanyCommand(company.Id, company.Name, null, company.IceNumber, null, "1234567", "7654321",
            null, null, null, null, company.Phone, null, company.Email, null, null));
        return client;
    }

    /// <summary>
    /// The exercise is named after the current year and runs from 1 January to 31 December.
    /// </summary>
    public Task<CompanyDto> CreateCompanyAsync(string name) => Get<IWorkspaceService>().CreateAsync(new NewCompanyRequest(
        name, "001234567000089", "0522000000", "contact@atlas.ma", $"{Today.Year}", new DateTime(Today.Year, 1, 1), new DateTime(Today.Year, 12, 31)));

    public Task<ThirdDto> ThirdAsync(ThirdType type, string name) => Get<IThirdService>().CreateAsync(new CreateThirdCommand(
        type, name, ThirdCategory.Root, null, null, null, null, null, null, null, null, null, null, null,
        null, null, null, null, null, null, false, null, null, []));

    /// <summary>
    /// The reference is "REF-" plus the designation, and price / 2 is passed before the selling
    /// price, so ProductAsync("Stylo", 10) passes 5 and 10. The stock flag is off by default.
    /// </summary>
    public Task<ProductDto> ProductAsync(string designation, decimal price, bool stock = false, Guid? vatId = null) => Get<IProductService>().CreateAsync(new CreateProductCommand(
        designation, "REF-" + designation, "", "", "", ProductStatus.Active, ProductCategory.Standard, null, null, null, null, vatId,
        PriceType.WithoutTax, price / 2, 0m, price, stock, null, null, new ProductSpecifications(), "", ""));

    /// <summary>
    /// The document is dated Today with no amounts given on its lines, and each line carries only a
    /// product and a quantity.
    /// </summary>
    public Task<CommercialDocumentDto> DocumentAsync(DocumentType type, Guid thirdId, params (Guid Product, decimal Quantity)[] lines)
        => Get<IDocumentService>().SaveAsync(new SaveCommercialDocumentCommand(null, type, Today, thirdId, null, null, null, null, null, null, 0m, 0m,
            lines.Select(l => new SaveCommercialDocumentLine(null, l.Product, l.Quantity)).ToList()));

    /// <summary>
    /// A null id is passed, so each call saves a new cash method.
    /// </summary>
    public Task<PaymentMethodDto> CashAsync() => Get<IParametersService>().SavePaymentMethodAsync(new SavePaymentMethodCommand(null, "Espèces", true));

    /// <summary>A validated invoice (or bill) of 2 × 10 + 1 × 20 = 40 HT at selling price, and its third.</summary>
    public async Task<(ThirdDto Third, CommercialDocumentDto Invoice)> ValidatedInvoiceAsync(DocumentType type = DocumentType.CustomerInvoice, Guid? vatId = null)
    {
        // The third's type comes from type.Side(), so the same helper serves customer invoices and
        // supplier bills.
        var third = await ThirdAsync(type.Side(), "Alpha SARL");
        // Both products share the optional VAT id, which is null unless the caller passes one.
        var (pen, book) = (await ProductAsync("Stylo", 10, vatId: vatId), await ProductAsync("Cahier", 20, vatId: vatId));
        var invoice = await DocumentAsync(type, third.Id, (pen.Id, 2), (book.Id, 1));
        // The validated document that ChangeStatusAsync returns is handed back, not the draft.
        return (third, await Get<IDocumentService>().ChangeStatusAsync(invoice.Id, DocumentAction.Validate));
    }
}
