/*
 * Maps the application's entity classes to SQL Server tables through EF Core and, when a company
 * scope is supplied, limits queries on company-owned types to the current company. The constructor
 * keeps an optional scope provider. OnModelCreating applies one configuration class per entity,
 * defines the user access and session mappings inline, and then attaches the company filter. The
 * filters read HasCompanyScope and ActiveCompanyId from the context instance each time a query
 * runs, so each context filters by its own provider. A context built without a provider, as the
 * design-time factory does, sees rows of every company.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Infrastructure.Models;
using SmartManagement.Infrastructure.EntityConfigurations;

namespace SmartManagement.Infrastructure;

public sealed class SmartManagementDbContext : DbContext
{
    /// <summary>
    /// Null when no provider was given to the constructor; every company filter then passes all
    /// rows.
    /// </summary>
    private readonly ICompanyScopeProvider? _companyScope;

    private bool HasCompanyScope => _companyScope is not null;
    /// <summary>
    /// Falls back to Guid.Empty when the provider's current company is null; the filters only read
    /// this value when a provider exists.
    /// </summary>
    private Guid ActiveCompanyId => _companyScope?.CurrentCompanyId ?? Guid.Empty;

    /// <summary>
    /// The scope is optional so that design-time tooling can build the context with options alone.
    /// </summary>
    public SmartManagementDbContext(DbContextOptions<SmartManagementDbContext> options, ICompanyScopeProvider? companyScope = null) : base(options) => _companyScope = companyScope;

    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on every access, which returns the context's set for
    /// that entity type rather than a stored field.
    /// </summary>
    public DbSet<ThirdEntity> Thirds => Set<ThirdEntity>();

    public DbSet<ProductEntity> Products => Set<ProductEntity>();

    public DbSet<ProductPriceTierEntity> ProductPriceTiers => Set<ProductPriceTierEntity>();

    public DbSet<ProductWarehouseEntity> ProductWarehouses => Set<ProductWarehouseEntity>();

    public DbSet<WarehouseEntity> Warehouses => Set<WarehouseEntity>();

    public DbSet<PaymentTermEntity> PaymentTerms => Set<PaymentTermEntity>();

    public DbSet<PaymentMethodEntity> PaymentMethods => Set<PaymentMethodEntity>();

    public DbSet<CompanyEntity> Companies => Set<CompanyEntity>();

    public DbSet<ExerciceEntity> Exercices => Set<ExerciceEntity>();

    public DbSet<RoleEntity> Roles => Set<RoleEntity>();

    public DbSet<UserEntity> Users => Set<UserEntity>();

    public DbSet<UserAccessEntity> UserAccess => Set<UserAccessEntity>();

    public DbSet<UserSessionEntity> UserSessions => Set<UserSessionEntity>();

    public DbSet<NumberingPolicyEntity> NumberingPolicies => Set<NumberingPolicyEntity>();

    public DbSet<CommercialDocumentEntity> CommercialDocuments => Set<CommercialDocumentEntity>();

    public DbSet<CommercialDocumentLineEntity> CommercialDocumentLines => Set<CommercialDocumentLineEntity>();

    public DbSet<CommercialDocumentTaxEntity> CommercialDocumentTaxes => Set<CommercialDocumentTaxEntity>();

    public DbSet<CommercialDocumentChargeEntity> CommercialDocumentCharges => Set<CommercialDocumentChargeEntity>();

    public DbSet<DocumentAttachmentEntity> DocumentAttachments => Set<DocumentAttachmentEntity>();

    public DbSet<PaymentReminderEntity> PaymentReminders => Set<PaymentReminderEntity>();

    public DbSet<CommissionRateEntity> CommissionRates => Set<CommissionRateEntity>();

    public DbSet<PromotionEntity> Promotions => Set<PromotionEntity>();

    public DbSet<AuditEntryEntity> AuditEntries => Set<AuditEntryEntity>();

    public DbSet<StockMovementEntity> StockMovements => Set<StockMovementEntity>();

    public DbSet<InventoryBalanceEntity> InventoryBalances => Set<InventoryBalanceEntity>();

    public DbSet<PaymentEntity> Payments => Set<PaymentEntity>();

    public DbSet<PaymentAllocationEntity> PaymentAllocations => Set<PaymentAllocationEntity>();

    public DbSet<ReferenceDataEntity> ReferenceDatas => Set<ReferenceDataEntity>();

    public DbSet<AddressEntity> Addresses => Set<AddressEntity>();

    /// <summary>
    /// Every decimal property gets precision 18 and scale 4 unless its own configuration overrides
    /// it, allowing up to 14 digits before the point and 4 after, for example 12345678901234.5678.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<decimal>().HavePrecision(18, 4);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call runs first so that the configurations below are applied on top of the
        // default model.
        base.OnModelCreating(modelBuilder);

        modelBuilder.ApplyConfiguration(new ThirdEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new ProductEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new ProductPriceTierEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new ProductWarehouseEntityTypeConfiguration());
        // Permission entities enter the model through this configuration alone, since no set
        // property exposes them.
        modelBuilder.ApplyConfiguration(new PermissionEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new WarehouseEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new PaymentTermEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new PaymentMethodEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new CompanyEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new ExerciceEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new RoleEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new UserEntityTypeConfiguration());

        modelBuilder.Entity<UserAccessEntity>(builder =>
        {
            // The composite key allows one access row per user, company and module, so a second
            // row with the same triple fails on save.
            builder.HasKey(x => new { x.UserId, x.CompanyId, x.Module });

            // The relationship has no navigation properties and exists only through CompanyId;
            // deleting a company deletes its access rows.
            builder.HasOne<CompanyEntity>()
                .WithMany()
                .HasForeignKey(x => x.CompanyId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<UserSessionEntity>(builder =>
        {
            // Sessions are looked up by the stored token hash, which is also the key, so two
            // sessions cannot share a hash.
            builder.HasKey(x => x.TokenHash);

            builder.Property(x => x.TokenHash)
                .HasMaxLength(64);

            // Deleting a user removes all of that user's sessions through the cascade.
            builder.HasOne<UserEntity>()
                .WithMany()
                .HasForeignKey(x => x.UserId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.ApplyConfiguration(new NumberingPolicyEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new CommercialDocumentEntityConfiguration());
        modelBuilder.ApplyConfiguration(new CommercialDocumentLineEntityConfiguration());
        modelBuilder.ApplyConfiguration(new CommercialDocumentTaxEntityConfiguration());
        modelBuilder.ApplyConfiguration(new CommercialDocumentChargeEntityConfiguration());
        modelBuilder.ApplyConfiguration(new DocumentAttachmentEntityConfiguration());
        modelBuilder.ApplyConfiguration(new PaymentReminderEntityConfiguration());
        modelBuilder.ApplyConfiguration(new CommissionRateEntityConfiguration());
        modelBuilder.ApplyConfiguration(new PromotionEntityConfiguration());
        modelBuilder.ApplyConfiguration(new AuditEntryEntityConfiguration());
        modelBuilder.ApplyConfiguration(new StockMovementEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new InventoryBalanceEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new PaymentEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new PaymentAllocationEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new ReferenceDataEntityTypeConfiguration());
        modelBuilder.ApplyConfiguration(new AddressEntityTypeConfiguration());

        // The filter is evaluated against this context instance each time a query runs: with no
        // provider the first operand is true and all rows pass; otherwise only rows whose
        // CompanyId equals the active company are returned. It also applies when these entities
        // are loaded through Include. A later HasQueryFilter call on the same type would replace
        // this filter.
        modelBuilder.Entity<ThirdEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);

        modelBuilder.Entity<ProductEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);

        modelBuilder.Entity<WarehouseEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);

        modelBuilder.Entity<PaymentTermEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);

        modelBuilder.Entity<PaymentMethodEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);

        modelBuilder.Entity<ExerciceEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);

        modelBuilder.Entity<NumberingPolicyEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);

        // Commercial documents and their attachments are filtered on their own CompanyId columns,
        // independently of one another.
        modelBuilder.Entity<CommercialDocumentEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);
        modelBuilder.Entity<DocumentAttachmentEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);

        modelBuilder.Entity<PaymentReminderEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);
        modelBuilder.Entity<CommissionRateEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);
        modelBuilder.Entity<PromotionEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);

        // Stock movements and inventory balances each carry a CompanyId and are filtered
        // separately.
        modelBuilder.Entity<StockMovementEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);

        modelBuilder.Entity<InventoryBalanceEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);

        // A query that must read across companies while a scope is set has to call
        // IgnoreQueryFilters, which removes every filter for that query.
        modelBuilder.Entity<PaymentEntity>().HasQueryFilter(x =>
            !HasCompanyScope || x.CompanyId == ActiveCompanyId);
    }
}
