using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Mitenia.Sdk.Licensing;
using SmartManagement.Application;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Remote;
using SmartManagement.Infrastructure;

namespace SmartManagement.Client.Tests;

/// <summary>
/// The client's services composed as App composes them: remote against the API started in process, or local on the
/// in-memory database.
/// </summary>
internal sealed class ClientHarness
{
    public required ServiceProvider Services { get; init; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<ClientHarness> StartAsync(ClientMode mode)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Authentication:AdministratorUserName"] = "admin",
            ["Authentication:AdministratorPassword"] = "Admin@2026",
            ["Reporting:TemplatesFolder"] = Path.Combine(Path.GetTempPath(), "sm-modeles-" + Guid.NewGuid()),
        }).Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton<SecuritySession>();
        services.AddSingleton<ClientCompanyScope>();
        services.AddSingleton<ICompanyScopeProvider>(sp => sp.GetRequiredService<ClientCompanyScope>());
        services.AddSingleton<ICompanyScopeSelector>(sp => sp.GetRequiredService<ClientCompanyScope>());
        services.AddSingleton(new LicenseActivator(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic")));
        services.AddSingleton<LicenseManager>();
        if (mode == ClientMode.Local)
        {
            services.AddApplicationServices();
            services.AddInfrastructure(configuration);
        }
        services.AddWpfServices(new ConnectionSettings(mode, "http://localhost/"));
        var provider = services.BuildServiceProvider();

        if (mode == ClientMode.Local)
            await provider.InitializeInfrastructureAsync();
        else
            provider.GetRequiredService<SecurityHttpHandler>().InnerHandler = new WebApplicationFactory<Program>().Server.CreateHandler();

        var session = provider.GetRequiredService<SecuritySession>();
        var login = await provider.GetRequiredService<IAccountService>().LoginAsync(new LoginRequest("admin", "Admin@2026"));
        session.Token = login.Token;
        session.Account = login.Account;
        return new ClientHarness { Services = provider };
    }
}
