/*
 * Maps the Infrastructure persistence models to their tables with EF Core's fluent API, one
 * IEntityTypeConfiguration per model, applied when the DbContext builds its model. The classes
 * share no state. Parent-to-child links are declared on the parent side, so the child
 * configurations only set keys and widths. Owned children (addresses, price tiers, document lines,
 * permissions, allocations) are deleted with their owner. Some column widths come from domain
 * constants rather than literals, so a domain limit and the column that stores it change together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.EntityConfigurations;

// Le schéma : clés, clés étrangères sur les colonnes nommées, Etag en jeton de concurrence et
// longueurs que le code applique (codes 50, références 100, désignations 200, libellés 255).
// Les décimaux sont en (18,4) par convention (SmartManagementDbContext.ConfigureConventions).

internal sealed class ThirdEntityTypeConfiguration : IEntityTypeConfiguration<ThirdEntity>
{
    public void Configure(EntityTypeBuilder<ThirdEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Code).HasMaxLength(50);
        builder.Property(x => x.Name).HasMaxLength(200);
        // The index is not unique, so the database does not stop two thirds of the same company
        // and type from sharing a code; it only speeds up lookups on that triple.
        builder.HasIndex(x => new { x.CompanyId, x.Type, x.Code });
        // The foreign key is named by string and WithOne() has no navigation, so EF Core uses a
        // ThirdId shadow property unless AddressEntity declares one. Deleting a third deletes its
        // addresses in the database.
        builder.HasMany(x => x.Addresses).WithOne().HasForeignKey("ThirdId").OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class ProductEntityTypeConfiguration : IEntityTypeConfiguration<ProductEntity>
{
    public void Configure(EntityTypeBuilder<ProductEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Code).HasMaxLength(50);
        builder.Property(x => x.Reference).HasMaxLength(100);
        builder.Property(x => x.Designation).HasMaxLength(200);
        builder.Property(x => x.BarCode).HasMaxLength(50);
        // Using Product.AccountMaxLength keeps the column as wide as the domain allows, so a
        // longer account number fails validation before it can be cut or rejected by the database.
        builder.Property(x => x.PurchaseAccount).HasMaxLength(Product.AccountMaxLength);
        builder.Property(x => x.SalesAccount).HasMaxLength(Product.AccountMaxLength);
        // As a row version, the Etag read with a product is compared in the UPDATE's WHERE clause;
        // if another writer changed the row, no row matches and SaveChanges throws
        // DbUpdateConcurrencyException instead of overwriting.
        builder.Property(x => x.Etag).IsRowVersion();
        builder.HasIndex(x => new { x.CompanyId, x.Code });
        // Price tiers and warehouse links hang off ProductId with cascade, so removing a product
        // removes both sets of child rows in one delete.
        builder.HasMany(x => x.PriceTiers).WithOne().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(x => x.Warehouses).WithOne().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class ProductPriceTierEntityTypeConfiguration : IEntityTypeConfiguration<ProductPriceTierEntity>
{
    /// <summary>
    /// Only the key is set here; the link to the product is declared in the product configuration,
    /// and the other columns follow conventions.
    /// </summary>
    public void Configure(EntityTypeBuilder<ProductPriceTierEntity> builder) => builder.HasKey(x => x.Id);
}

internal sealed class ProductWarehouseEntityTypeConfiguration : IEntityTypeConfiguration<ProductWarehouseEntity>
{
    public void Configure(EntityTypeBuilder<ProductWarehouseEntity> builder)
    {
        builder.ToTable("ProductWarehouses");
        // The composite key allows one row per product and warehouse pair; adding the same pair
        // twice fails when tracked or inserted.
        builder.HasKey(x => new { x.ProductId, x.WarehouseId });
    }
}

internal sealed class WarehouseEntityTypeConfiguration : IEntityTypeConfiguration<WarehouseEntity>
{
    public void Configure(EntityTypeBuilder<WarehouseEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Code).HasMaxLength(50);
        builder.Property(x => x.Name).HasMaxLength(200);
    }
}

internal sealed class PaymentTermEntityTypeConfiguration : IEntityTypeConfiguration<PaymentTermEntity>
{
    public void Configure(EntityTypeBuilder<PaymentTermEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Name).HasMaxLength(200);
    }
}

internal sealed class PaymentMethodEntityTypeConfiguration : IEntityTypeConfiguration<PaymentMethodEntity>
{
    public void Configure(EntityTypeBuilder<PaymentMethodEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Name).HasMaxLength(200);
    }
}

internal sealed class CompanyEntityTypeConfiguration : IEntityTypeConfiguration<CompanyEntity>
{
    public void Configure(EntityTypeBuilder<CompanyEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Code).HasMaxLength(50);
        builder.Property(x => x.Name).HasMaxLength(200);
        // SetNull means deleting a legal status leaves the company in place with an empty
        // LegalStatusId, which requires that column to be nullable.
        builder.HasOne(x => x.LegalStatus).WithMany().HasForeignKey(x => x.LegalStatusId).OnDelete(DeleteBehavior.SetNull);
        // WithMany() has no inverse navigation, so several companies may point at the same address
        // row. Deleting that address clears AddressId on each of them instead of deleting the
        // company.
        builder.HasOne(x => x.Address).WithMany().HasForeignKey(x => x.AddressId).OnDelete(DeleteBehavior.SetNull);
    }
}

internal sealed class ExerciceEntityTypeConfiguration : IEntityTypeConfiguration<ExerciceEntity>
{
    public void Configure(EntityTypeBuilder<ExerciceEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Label).HasMaxLength(Exercice.MaxLabelLength);
    }
}

internal sealed class RoleEntityTypeConfiguration : IEntityTypeConfiguration<RoleEntity>
{
    public void Configure(EntityTypeBuilder<RoleEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Name).HasMaxLength(100);
        // The role has no permissions collection, so the relationship is declared from the generic
        // side; deleting a role deletes all its permission rows.
        builder.HasMany<PermissionEntity>().WithOne().HasForeignKey(x => x.RoleId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class PermissionEntityTypeConfiguration : IEntityTypeConfiguration<PermissionEntity>
{
    public void Configure(EntityTypeBuilder<PermissionEntity> builder)
    {
        builder.ToTable("Permissions");
        // Keying on RoleId and Name lets a permission name appear at most once per role, and the
        // 100-character width also bounds the key.
        builder.HasKey(x => new { x.RoleId, x.Name });
        builder.Property(x => x.Name).HasMaxLength(100);
    }
}

internal sealed class UserEntityTypeConfiguration : IEntityTypeConfiguration<UserEntity>
{
    public void Configure(EntityTypeBuilder<UserEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.UserName).HasMaxLength(100);
        // The unique index makes the database reject a second user with the same name even if a
        // check in code is bypassed.
        builder.HasIndex(x => x.UserName).IsUnique();
        // A user's access rows cascade with the user, so removing a user leaves no orphaned access
        // entries.
        builder.HasMany(x => x.Access).WithOne().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class NumberingPolicyEntityTypeConfiguration : IEntityTypeConfiguration<NumberingPolicyEntity>
{
    public void Configure(EntityTypeBuilder<NumberingPolicyEntity> builder)
    {
        builder.HasKey(x => x.Id);
        // The prefix width follows NumberingPolicy.MaxPrefixLength, so widening the domain limit
        // widens the column at the next migration.
        builder.Property(x => x.Prefix).HasMaxLength(NumberingPolicy.MaxPrefixLength);
    }
}

internal sealed class CommercialDocumentEntityConfiguration : IEntityTypeConfiguration<CommercialDocumentEntity>
{
    public void Configure(EntityTypeBuilder<CommercialDocumentEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Number).HasMaxLength(50);
        builder.Property(x => x.Reference).HasMaxLength(100);
        // Same optimistic concurrency as products: a document saved from a stale copy throws
        // rather than silently replacing the newer version.
        builder.Property(x => x.Etag).IsRowVersion();
        // Not unique: two documents of the same type and company with the same number are not
        // rejected here. The index only serves lookups by number.
        builder.HasIndex(x => new { x.CompanyId, x.DocumentType, x.Number });
        // Lines, taxes and charges all cascade from the document, so deleting a document removes
        // its whole body.
        builder.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(x => x.Taxes).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(x => x.Charges).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class CommercialDocumentLineEntityConfiguration : IEntityTypeConfiguration<CommercialDocumentLineEntity>
{
    public void Configure(EntityTypeBuilder<CommercialDocumentLineEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Reference).HasMaxLength(100);
        builder.Property(x => x.Designation).HasMaxLength(200);
    }
}

internal sealed class CommercialDocumentTaxEntityConfiguration : IEntityTypeConfiguration<CommercialDocumentTaxEntity>
{
    public void Configure(EntityTypeBuilder<CommercialDocumentTaxEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Label).HasMaxLength(255);
    }
}

internal sealed class CommercialDocumentChargeEntityConfiguration : IEntityTypeConfiguration<CommercialDocumentChargeEntity>
{
    public void Configure(EntityTypeBuilder<CommercialDocumentChargeEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Label).HasMaxLength(255);
    }
}

internal sealed class DocumentAttachmentEntityConfiguration : IEntityTypeConfiguration<DocumentAttachmentEntity>
{
    public void Configure(EntityTypeBuilder<DocumentAttachmentEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.FileName).HasMaxLength(255);
        builder.Property(x => x.ContentType).HasMaxLength(100);
        // The non-unique index on DocumentId speeds up listing the attachments of one document,
        // which may have any number of them.
        builder.HasIndex(x => x.DocumentId);
    }
}

internal sealed class PaymentReminderEntityConfiguration : IEntityTypeConfiguration<PaymentReminderEntity>
{
    /// <summary>
    /// Only the key is configured, so every other column of reminders, and of commission rates
    /// below, follows EF Core conventions.
    /// </summary>
    public void Configure(EntityTypeBuilder<PaymentReminderEntity> builder) => builder.HasKey(x => x.Id);
}

internal sealed class CommissionRateEntityConfiguration : IEntityTypeConfiguration<CommissionRateEntity>
{
    public void Configure(EntityTypeBuilder<CommissionRateEntity> builder) => builder.HasKey(x => x.Id);
}

internal sealed class PromotionEntityConfiguration : IEntityTypeConfiguration<PromotionEntity>
{
    public void Configure(EntityTypeBuilder<PromotionEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Name).HasMaxLength(200);
    }
}

internal sealed class AuditEntryEntityConfiguration : IEntityTypeConfiguration<AuditEntryEntity>
{
    public void Configure(EntityTypeBuilder<AuditEntryEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.UserName).HasMaxLength(100);
        builder.Property(x => x.Operation).HasMaxLength(100);
        builder.Property(x => x.Action).HasMaxLength(50);
        builder.Property(x => x.Reference).HasMaxLength(200);
        // The index on company and time supports audit reads filtered by date range, such as the
        // ones used to count refused logins over a recent window.
        builder.HasIndex(x => new { x.CompanyId, x.OccurredAt });
    }
}

internal sealed class StockMovementEntityTypeConfiguration : IEntityTypeConfiguration<StockMovementEntity>
{
    public void Configure(EntityTypeBuilder<StockMovementEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Reference).HasMaxLength(100);
        // Movements repeat for the same product and warehouse, so this index is deliberately not
        // unique, unlike the balance index below.
        builder.HasIndex(x => new { x.CompanyId, x.ProductId, x.WarehouseId });
    }
}

internal sealed class InventoryBalanceEntityTypeConfiguration : IEntityTypeConfiguration<InventoryBalanceEntity>
{
    public void Configure(EntityTypeBuilder<InventoryBalanceEntity> builder)
    {
        builder.HasKey(x => x.Id);
        // Unique per company, product and warehouse: at most one balance row holds the stock of a
        // product in a warehouse, so a second insert for the same triple fails.
        builder.HasIndex(x => new { x.CompanyId, x.ProductId, x.WarehouseId }).IsUnique();
    }
}

internal sealed class PaymentEntityTypeConfiguration : IEntityTypeConfiguration<PaymentEntity>
{
    public void Configure(EntityTypeBuilder<PaymentEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Number).HasMaxLength(50);
        // Allocations belong to their payment and are deleted with it; the index below finds the
        // allocations that settle a given document.
        builder.HasMany(x => x.Allocations).WithOne().HasForeignKey(x => x.PaymentId).OnDelete(DeleteBehavior.Cascade);
    }
}

internal sealed class PaymentAllocationEntityTypeConfiguration : IEntityTypeConfiguration<PaymentAllocationEntity>
{
    public void Configure(EntityTypeBuilder<PaymentAllocationEntity> builder)
    {
        builder.HasKey(x => x.Id);
        // DocumentId is indexed because payments are looked up from the document side, for example
        // to sum what has already been allocated to it.
        builder.HasIndex(x => x.DocumentId);
    }
}

internal sealed class ReferenceDataEntityTypeConfiguration : IEntityTypeConfiguration<ReferenceDataEntity>
{
    public void Configure(EntityTypeBuilder<ReferenceDataEntity> builder)
    {
        builder.HasKey(x => x.Id);
        // Type and Code are both capped at 50 characters, so a reference-data category name longer
        // than that cannot be stored.
        builder.Property(x => x.Type).HasMaxLength(50);
        builder.Property(x => x.Code).HasMaxLength(50);
        builder.Property(x => x.Description).HasMaxLength(255);
    }
}

internal sealed class AddressEntityTypeConfiguration : IEntityTypeConfiguration<AddressEntity>
{
    public void Configure(EntityTypeBuilder<AddressEntity> builder)
    {
        builder.HasKey(x => x.Id);
        builder.Property(x => x.Label).HasMaxLength(100);
        builder.Property(x => x.Line1).HasMaxLength(255);
        builder.Property(x => x.Line2).HasMaxLength(255);
        builder.Property(x => x.City).HasMaxLength(100);
        // The postal code is kept as text of up to 20 characters, which preserves leading zeros
        // and letters that a numeric column would lose.
        builder.Property(x => x.ZipCode).HasMaxLength(20);
        builder.Property(x => x.Country).HasMaxLength(100);
    }
}
