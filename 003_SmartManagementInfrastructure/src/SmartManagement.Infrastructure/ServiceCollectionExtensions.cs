/*
 * Registers the Infrastructure services and prepares the database at startup. AddInfrastructure
 * picks SQL Server or an in-memory store from the connection string. It also registers the scoped
 * repositories, the singleton password hasher and the account service. After the provider is
 * built, InitializeInfrastructureAsync must be called to create or migrate the schema and then
 * seed the first administrator.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Infrastructure.Maintenance;
using SmartManagement.Infrastructure.Repositories;
using SmartManagement.Infrastructure.Security;

namespace SmartManagement.Infrastructure;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// La base (<c>ConnectionStrings:SmartManagement</c> ; vide : base en mémoire, propre à ce conteneur),
    /// les dépôts et les services de sécurité et de maintenance.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("SmartManagement");
        // The options lambda captures this one root, so every context created from this container
        // shares the same in-memory data. Another container that calls AddInfrastructure gets a
        // root of its own.
        var memory = new InMemoryDatabaseRoot();
        services.AddDbContext<SmartManagementDbContext>(options =>
        {
            // A blank or missing connection string selects the in-memory provider, which
            // SqlServerDatabaseMaintenance reports as unsupported.
            if (string.IsNullOrWhiteSpace(connectionString))
                options.UseInMemoryDatabase("SmartManagement", memory);
            else
                options.UseSqlServer(connectionString);
        });

        services.AddScoped<IAccountingExportRepository, AccountingExportRepository>();
        services.AddScoped<IAuditRepository, AuditRepository>();
        services.AddScoped<IBrowseRepository, BrowseRepository>();
        // LookupRepository is registered once per scope, and both of its interfaces resolve to
        // that same instance within a request.
        services.AddScoped<LookupRepository>();
        services.AddScoped<ILookupRepository>(provider => provider.GetRequiredService<LookupRepository>());
        services.AddScoped<ICatalogSearchRepository>(provider => provider.GetRequiredService<LookupRepository>());
        services.AddScoped<ICommissionRateRepository, CommissionRateRepository>();
        services.AddScoped<ICompanyArchive, CompanyArchive>();
        services.AddScoped<ICompanyRepository, CompanyRepository>();
        services.AddScoped<IDashboardRepository, DashboardRepository>();
        services.AddScoped<IDatabaseMaintenance, SqlServerDatabaseMaintenance>();
        services.AddScoped<IDocumentAttachmentRepository, DocumentAttachmentRepository>();
        services.AddScoped<IDocumentHistoryRepository, DocumentHistoryRepository>();
        services.AddScoped<IDocumentRepository, DocumentRepository>();
        services.AddScoped<IExerciceRepository, ExerciceRepository>();
        services.AddScoped<IGlobalSearchRepository, GlobalSearchRepository>();
        services.AddScoped<IInventoryBalanceRepository, InventoryBalanceRepository>();
        services.AddScoped<INumberingPolicyRepository, NumberingPolicyRepository>();
        services.AddScoped<IPaymentMethodRepository, PaymentMethodRepository>();
        services.AddScoped<IPaymentReminderRepository, PaymentReminderRepository>();
        services.AddScoped<IPaymentRepository, PaymentRepository>();
        services.AddScoped<IPaymentTermRepository, PaymentTermRepository>();
        services.AddScoped<IProductImportRepository, ProductImportRepository>();
        services.AddScoped<IProductRepository, ProductRepository>();
        services.AddScoped<IProductStockRepository, ProductStockRepository>();
        services.AddScoped<IPromotionRepository, PromotionRepository>();
        services.AddScoped<IReferenceDataRepository, ReferenceDataRepository>();
        services.AddScoped<IReplenishmentRepository, ReplenishmentRepository>();
        services.AddScoped<IReportRepository, ReportRepository>();
        services.AddScoped<IRoleRepository, RoleRepository>();
        services.AddScoped<IStockMovementRepository, StockMovementRepository>();
        services.AddScoped<IStockPostingRepository, StockPostingRepository>();
        services.AddScoped<IThirdImportRepository, ThirdImportRepository>();
        services.AddScoped<IThirdRepository, ThirdRepository>();
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IVatDeductionRepository, VatDeductionRepository>();
        services.AddScoped<IWarehouseRepository, WarehouseRepository>();

        // A singleton fits because Pbkdf2PasswordService has only constants and no instance state.
        services.AddSingleton<IPasswordHasher, Pbkdf2PasswordService>();
        // TryAdd keeps any SecuritySession registration made earlier. The single per-scope
        // instance is the one AuthorizationGuard fills and AccountService reads and updates.
        services.TryAddScoped<SecuritySession>();
        services.AddScoped<AccountService>();
        // The interface maps to the same scoped AccountService instance.
        // InitializeInfrastructureAsync resolves the concrete class directly to call
        // EnsureAdministratorAsync.
        services.AddScoped<IAccountService>(provider => provider.GetRequiredService<AccountService>());
        return services;
    }

    /// <summary>
    /// À faire au démarrage : le schéma créé (base en mémoire) ou migré (SQL Server), puis, sans aucun compte,
    /// l'administrateur de la configuration.
    /// </summary>
    public static async Task InitializeInfrastructureAsync(this IServiceProvider services, CancellationToken cancellationToken = default)
    {
        // The context and AccountService are scoped, so they are resolved inside a scope of their
        // own, which disposes them when startup work ends.
        using var scope = services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<SmartManagementDbContext>();
        // Relational providers apply migrations, while the in-memory store has none, so
        // EnsureCreated builds its schema from the model. This step must come before the
        // administrator seeding so that the Users table exists.
        if (context.Database.IsRelational())
            await context.Database.MigrateAsync(cancellationToken);
        else
            await context.Database.EnsureCreatedAsync(cancellationToken);
        await scope.ServiceProvider.GetRequiredService<AccountService>().EnsureAdministratorAsync(cancellationToken);
    }
}
