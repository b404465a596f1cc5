using System.IO;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Mitenia.Sdk.Licensing;
using Mitenia.Sdk.Licensing.Wpf;
using SmartManagement.Application;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Diagnostics;
using SmartManagement.Client.Wpf.Services.Input;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Views;
using SmartManagement.Infrastructure;

namespace SmartManagement.Client.Wpf;

/// <summary>
/// Démarrage du poste : licence d'abord, puis configuration, connexion, services, ouverture de
/// session, dossier et fenêtre principale. La déconnexion rouvre une session sans quitter.
/// </summary>
public partial class App : System.Windows.Application
{
    private IConfiguration _configuration = null!;
    private LicenseActivator _activator = null!;
    private ConnectionSettings? _connection;
    private ServiceProvider? _services;
    private MainWindow? _shell;
    private bool _signingOut;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppLogging.Configure(this);
        PendingEditCommitter.Register();

        // L'application ne démarre qu'avec une licence active.
        _activator = new LicenseActivator(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartManagement", "licence.dat"));
        if (!await LicenseBootstrapper.EnsureLicenseAsync(_activator, owner: null))
        {
            Shutdown();
            return;
        }

        _configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();

        await OpenSessionAsync();
    }

    /// <summary>
    /// Ferme la fenêtre principale sans quitter l'application, oublie la session puis rouvre
    /// l'écran de connexion ; la connexion est relue (un changement est pris en compte ici).
    /// </summary>
    public async void SignOut()
    {
        _signingOut = true;
        _shell?.Close();
        _signingOut = false;
        _shell = null;

        if (_services is not null)
        {
            var session = _services.GetRequiredService<SecuritySession>();
            session.Token = null!;
            session.Account = null!;
            _services.GetRequiredService<SessionRenewal>().Enabled = false;
        }

        await OpenSessionAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Dispose();
        AppLogging.Shutdown();
        base.OnExit(e);
    }

    /// <summary>Connexion, ouverture de session, dossier, fenêtre principale ; l'application se ferme si l'utilisateur renonce.</summary>
    private async Task OpenSessionAsync()
    {
        try
        {
            ConnectionSettings connection;
            ServiceProvider services;
            while (true)
            {
                connection = ConnectionSettings.Load();
                services = await UseServicesAsync(connection);

                var login = new LoginWindow(services.GetRequiredService<IAccountService>(),
                    services.GetRequiredService<SecuritySession>(),
                    connection.Describe(_configuration.GetConnectionString("SmartManagement") ?? string.Empty));
                if (login.ShowDialog() == true)
                    break;
                if (!login.ConnectionChanged)
                {
                    Shutdown();
                    return;
                }
            }

            // Les deux modes renouvellent la session : en local, les handlers sont décorés pour cela.
            services.GetRequiredService<SessionRenewal>().Enabled = true;

            var company = await OpenCompanyAsync(services.GetRequiredService<IWorkspaceService>(),
                services.GetRequiredService<SecuritySession>().Account.IsAdmin);
            if (company is null)
            {
                Shutdown();
                return;
            }
            ClientPreferences.LastCompanyId = company.Id;

            _shell = new MainWindow(connection.Mode, services);
            _shell.Closed += (_, _) =>
            {
                if (!_signingOut)
                    Shutdown();
            };
            MainWindow = _shell;
            _shell.Show();

            // Tâches de fond : la sauvegarde automatique (mono-poste) et la recherche discrète de mise à jour.
            _ = services.GetService<IDatabaseBackupService>()?.RunAutomaticBackupAsync();
            _ = services.GetRequiredService<UpdateCoordinator>().CheckAsync(false, _shell);
        }
        catch (Exception ex)
        {
            Serilog.Log.Fatal(ex, "Ouverture de session impossible");
            MessageBox.Show("L'application n'a pas pu démarrer : " + ex.GetBaseException().Message,
                "Smart-mill Flow", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// Services de la connexion : ceux de la session précédente s'ils servent la même connexion
    /// (une base en mémoire ne se perd qu'à la fermeture), sinon composés à nouveau.
    /// </summary>
    private async Task<ServiceProvider> UseServicesAsync(ConnectionSettings connection)
    {
        if (_services is not null && connection == _connection)
            return _services;

        _services?.Dispose();
        _services = null;

        var services = new ServiceCollection();
        services.AddSingleton(_configuration);
        services.AddSingleton<SecuritySession>();
        services.AddSingleton<ClientCompanyScope>();
        services.AddSingleton<ICompanyScopeProvider>(sp => sp.GetRequiredService<ClientCompanyScope>());
        services.AddSingleton<ICompanyScopeSelector>(sp => sp.GetRequiredService<ClientCompanyScope>());
        services.AddSingleton(_activator);
        services.AddSingleton<LicenseManager>();
        if (connection.Mode == ClientMode.Local)
        {
            // Avant AddWpfServices : ses décorateurs s'appliquent aux handlers déjà inscrits.
            services.AddApplicationServices();
            services.AddInfrastructure(_configuration);
        }
        services.AddWpfServices(connection);
        services.AddWpfViewModels();
        services.AddWpfViews();

        var provider = services.BuildServiceProvider();
        if (connection.Mode == ClientMode.Local)
            await provider.InitializeInfrastructureAsync();
        _services = provider;
        _connection = connection;
        return provider;
    }

    /// <summary>
    /// Ouvre le dernier dossier utilisé, sinon celui que l'utilisateur choisit ; sans aucun dossier,
    /// le premier est créé. <c>null</c> si l'utilisateur renonce.
    /// </summary>
    private static async Task<CompanyDto?> OpenCompanyAsync(IWorkspaceService workspace, bool isAdmin)
    {
        var companies = await workspace.GetCompaniesAsync();
        if (companies.Count == 0)
        {
            var first = CompanyDialogs.NewCompany(true, null);
            return first is null ? null : await workspace.CreateAsync(first);
        }

        var last = ClientPreferences.LastCompanyId;
        if (companies.Any(c => c.Id == last))
            return await workspace.OpenAsync(last!.Value);

        var outcome = CompanyDialogs.Choose(companies, null, null, null, false, isAdmin);
        if (outcome is null)
            return null;
        if (outcome.Company is not null)
            return await workspace.OpenAsync(outcome.Company.Id);

        var request = CompanyDialogs.NewCompany(false, null);
        return request is null ? null : await workspace.CreateAsync(request);
    }
}
