/*
 * Builds a dependency-injection container from the application and infrastructure registrations,
 * with fixed administrator credentials in configuration and one shared object serving as both
 * company-scope provider and selector. StartAsync is the only way in: it initializes the
 * infrastructure, signs in as that administrator and, unless told not to, creates a company and
 * selects it. Each later Send or Accounts call opens its own scope, sets that scope's
 * SecuritySession token and resolves the handler or account service from that same scope.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;
using SmartManagement.Infrastructure;

namespace SmartManagement.Tests.Infrastructure;

/// <summary>
/// The Application and Infrastructure joined as a program joins them (in-memory database), signed in as the
/// administrator of the configuration; one DI scope a call, as the API's requests and the client's local calls.
/// </summary>
internal sealed class AppHarness
{
    /// <summary>
    /// One instance implements both interfaces, so the company picked through Select is the one
    /// every later scope reads, while the user id stays fixed.
    /// </summary>
    private sealed class CompanyScope : ICompanyScopeProvider, ICompanyScopeSelector
    {
        /// <summary>
        /// Stays Guid.Empty when StartAsync runs with withCompany set to false.
        /// </summary>
        public Guid CurrentCompanyId { get; private set; }
        public string CurrentUserId => "admin";
        public void Select(Guid companyId) => CurrentCompanyId = companyId;
    }

    private readonly ServiceProvider _provider;
    private readonly CompanyScope _scope = new();
    /// <summary>
    /// Empty until StartAsync signs in; Send and Accounts fall back to it whenever no token is
    /// passed.
    /// </summary>
    private string _token = string.Empty;

    /// <summary>
    /// Private so that callers go through StartAsync, which does the asynchronous start-up the
    /// constructor cannot.
    /// </summary>
    private AppHarness()
    {
        // These two values must match the credentials StartAsync passes to LoginAsync, or start-up
        // fails at sign-in.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Authentication:AdministratorUserName"] = "admin",
            ["Authentication:AdministratorPassword"] = "secret",
        }).Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        // Registered as an existing instance, so the container hands out _scope itself and the
        // harness can still call Select on it.
        services.AddSingleton<ICompanyScopeProvider>(_scope);
        services.AddSingleton<ICompanyScopeSelector>(_scope);
        services.AddApplicationServices();
        services.AddInfrastructure(configuration);
        _provider = services.BuildServiceProvider();
    }

    public static async Task<AppHarness> StartAsync(bool withCompany = true)
    {
        var app = new AppHarness();
        // Awaited before any handler or account call is made.
        await app._provider.InitializeInfrastructureAsync();
        // Signing in first means the company below is created under the administrator's token.
        app._token = (await app.Accounts(a => a.LoginAsync(new LoginRequest("admin", "secret")))).Token;
        if (withCompany)
            app._scope.Select((await app.Send<CreateCompanyCommand, CompanyDto>(NewCompany("Atlas SARL"))).Id);
        return app;
    }

    public async Task<TResult> Send<TInput, TResult>(TInput input, string? token = null) where TInput : class
    {
        using var scope = _provider.CreateScope();
        // The session is filled before the handler is resolved from the same scope, so the handler
        // sees this call's token; a fresh scope per call keeps one call's session out of the next.
        scope.ServiceProvider.GetRequiredService<SecuritySession>().Token = token ?? _token;
        return await scope.ServiceProvider.GetRequiredService<IHandler<TInput, TResult>>().HandleAsync(input);
    }

    public async Task<T> Accounts<T>(Func<IAccountService, Task<T>> call, string? token = null)
    {
        using var scope = _provider.CreateScope();
        scope.ServiceProvider.GetRequiredService<SecuritySession>().Token = token ?? _token;
        return await call(scope.ServiceProvider.GetRequiredService<IAccountService>());
    }

    public static CreateCompanyCommand NewCompany(string name) => new(
        name, null, "001234567000089", "RC-1", "12345678", "34567890", null, null, null, null, null, null, null, null, true,
        new Address(Guid.NewGuid(), "Siège", "1 rue Atlas", null, "Casablanca", "20000", "Maroc", AddressType.HeadOffice));

    public Task<CommercialDocumentDto> ValidateAsync(Guid documentId)
        => Send<ChangeCommercialDocumentStatusCommand, CommercialDocumentDto>(new(documentId, DocumentAction.Validate));

    public Task<ThirdDto> CreateThirdAsync(ThirdType type, string name) => Send<CreateThirdCommand, ThirdDto>(new(
        type, name, ThirdCategory.Root, null, null, null, null, null, null, null, null, null, null, null,
        null, null, null, null, null, null, false, null, null, []));

    /// <summary>
    /// The designation also builds the reference, and price fills two price slots: price 100 sends
    /// 50 (price / 2) and 100.
    /// </summary>
    public Task<ProductDto> CreateProductAsync(string designation, decimal price, bool stock = true, Guid? vatId = null) => Send<CreateProductCommand, ProductDto>(new(
        designation, "REF-" + designation, "", "", "", ProductStatus.Active, ProductCategory.Standard, null, null, null, null, vatId,
        PriceType.WithoutTax, price / 2, 0m, price, stock, null, null, new ProductSpecifications(), "", ""));

    /// <summary>A third of the document's side, a product at <paramref name="price"/> and a validated document for <paramref name="quantity"/>.</summary>
    public async Task<(ThirdDto Third, CommercialDocumentDto Document)> ValidatedDocumentAsync(DocumentType type, decimal quantity, decimal price, Guid? vatId = null)
    {
        // type.Side() gives the third type the document needs, so the third can be used on it.
        var third = await CreateThirdAsync(type.Side(), "Tiers");
        var product = await CreateProductAsync("Article", price, stock: false, vatId);
        // Saves a document dated today with a single line, which ValidateAsync then moves to its
        // validated status.
        var document = await Send<SaveCommercialDocumentCommand, CommercialDocumentDto>(new(
            null, type, DateOnly.FromDateTime(DateTime.Today), third.Id, null, null, null, null, null, null, 0m, 0m,
            [new SaveCommercialDocumentLine(null, product.Id, quantity)]));
        return (third, await ValidateAsync(document.Id));
    }

    public Task<PaymentMethodDto> PaymentMethodAsync() => Send<SavePaymentMethodCommand, PaymentMethodDto>(new(null, "Espèces", true));
}
