/*
 * Creates the SQL Server schema for a multi-company business database and removes it again. The
 * schema covers commercial documents, stock, payments, third parties, users and access rights.
 * Entity Framework Core calls Up to apply this step and Down to revert it. Up adds operations in a
 * fixed order: first the nineteen tables that reference no other table, then the eleven tables
 * that hold foreign keys (each after its principal), then nineteen indexes. Down drops all thirty
 * tables, always removing a dependent before its principal. Most tables carry a CompanyId that no
 * foreign key ties to Companies; the one exception is UserAccess.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SmartManagement.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The MigrationBuilder runs operations in the order they are added. Every table with
            // no foreign key is therefore created first, so any principal already exists when a
            // table that references it is built. AuditEntries holds one logged action per row.
            // EntityId is a nullable Guid with no foreign key, so it can hold any table's Id, or
            // nothing when an action has no single target. UserName, Operation and Action are
            // capped at 100, 100 and 50 characters. SQL Server rejects a longer string on insert;
            // it does not shorten it.
            migrationBuilder.CreateTable(
                name: "AuditEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OccurredAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Operation = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Action = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Reference = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    // A single Guid column is the key, so the database never assigns Id values
                    // itself. Any code that inserts a row must supply a distinct Guid, and a
                    // duplicate Id makes the insert fail.
                    table.PrimaryKey("PK_AuditEntries", x => x.Id);
                });

            // Header table for commercial documents. DocumentType and Status are plain int codes,
            // and the database has no list of allowed values. ThirdId, ExerciceId and the other
            // *Id columns are values only, with no foreign keys. SourceIds is a required
            // nvarchar(max), so every insert must give it a value. Each money column is
            // decimal(18,4): 14 digits before the point and 4 after, so the largest storable
            // amount is 99,999,999,999,999.9999. Etag is a SQL Server rowversion that the server
            // itself changes on every insert and update.
            migrationBuilder.CreateTable(
                name: "CommercialDocuments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DocumentType = table.Column<int>(type: "int", nullable: false),
                    Number = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Reference = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    ThirdId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ExerciceId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SourceIds = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ParentId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CommercialId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ConditionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ShippingModeId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ProjectId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Discount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    RetentionRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    ReturnsStock = table.Column<bool>(type: "bit", nullable: false),
                    OthersTaxesAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    OtherExpensesAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    WithoutTaxAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    VatAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Etag = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The key is Id alone. The lookup on company, type and number relies on the
                    // separate index created further down.
                    table.PrimaryKey("PK_CommercialDocuments", x => x.Id);
                });

            // CommercialId and FamilyId are both nullable and neither is checked. A rate row can
            // therefore target a commercial, a family, both, or neither, and the schema does not
            // enforce which combination is valid. Rate keeps four decimal places, so a value like
            // 2.5 is stored as 2.5000.
            migrationBuilder.CreateTable(
                name: "CommissionRates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CommercialId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    FamilyId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Rate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommissionRates", x => x.Id);
                });

            // Attachment bytes are stored in the row itself as varbinary(max), which SQL Server
            // caps at 2 GB per value. Size is a separate bigint that the database does not compare
            // with the length of Content. DocumentId is indexed but has no foreign key. Unlike
            // document lines, charges and taxes, attachments therefore stay in place when their
            // CommercialDocuments row is deleted.
            migrationBuilder.CreateTable(
                name: "DocumentAttachments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Size = table.Column<long>(type: "bigint", nullable: false),
                    Content = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentAttachments", x => x.Id);
                });

            // Exercices rows define a labelled date range with a Status code. Nothing in the
            // schema requires StartDate to come before EndDate or keeps ranges from overlapping
            // within a company. CommercialDocuments.ExerciceId and Payments.ExerciceId point here
            // by value only.
            migrationBuilder.CreateTable(
                name: "Exercices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Label = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    StartDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    EndDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Exercices", x => x.Id);
                });

            // One stock balance per company, product and warehouse. The unique index created below
            // enforces this, so a second insert for the same triple fails instead of creating a
            // parallel balance. OnHandQuantity, ReservedQuantity and AverageCost are stored
            // values. The database does not derive them from StockMovements.
            migrationBuilder.CreateTable(
                name: "InventoryBalances",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ProductId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OnHandQuantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    ReservedQuantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    AverageCost = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InventoryBalances", x => x.Id);
                });

            // NumberingPolicies pairs a DocumentType with an optional Prefix of up to 20
            // characters and an int NextSequence, which tops out at 2,147,483,647. There is no
            // unique index on CompanyId and DocumentType, so the database accepts two policies for
            // the same company and type.
            migrationBuilder.CreateTable(
                name: "NumberingPolicies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DocumentType = table.Column<int>(type: "int", nullable: false),
                    Prefix = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    NextSequence = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NumberingPolicies", x => x.Id);
                });

            // A company-scoped list of payment methods. IsActive is a required bit, so every
            // insert must state it explicitly.
            migrationBuilder.CreateTable(
                name: "PaymentMethods",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentMethods", x => x.Id);
                });

            // DocumentIdsJson is required and holds its document identifiers as one nvarchar(max)
            // text value. The database can neither index nor validate those identifiers. Level and
            // Channel are int codes, and Amount keeps four decimal places. ThirdId has no foreign
            // key, so a reminder is not removed when its Thirds row is deleted.
            migrationBuilder.CreateTable(
                name: "PaymentReminders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ThirdId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Level = table.Column<int>(type: "int", nullable: false),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Channel = table.Column<int>(type: "int", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Recipient = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DocumentIdsJson = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentReminders", x => x.Id);
                });

            // Payments stores both Amount and AllocatedAmount. The individual splits live in
            // PaymentAllocations, and no check constraint ties the two together. For example, a
            // payment of 1000.0000 with allocations of 600 and 300 still stores whatever
            // AllocatedAmount the writer gives, whether or not it equals 900. PaymentMethodId,
            // ThirdId and ExerciceId are values only. UpdatedAt is nullable here, while the other
            // tables with audit columns require it.
            migrationBuilder.CreateTable(
                name: "Payments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Type = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    Number = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ThirdId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ExerciceId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PaymentMethodId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    AllocatedAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    IsAdvance = table.Column<bool>(type: "bit", nullable: false),
                    Reference = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BankName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AccountHolder = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DueDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the principal column that PaymentAllocations.PaymentId refers to. For
                    // that reason this table must exist before PaymentAllocations is created and
                    // must outlive it in Down.
                    table.PrimaryKey("PK_Payments", x => x.Id);
                });

            // PaymentTerms pairs a name with a whole number of days. The schema sets no range on
            // Days, so zero and negative values are accepted.
            migrationBuilder.CreateTable(
                name: "PaymentTerms",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Days = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentTerms", x => x.Id);
                });

            // Products is the widest table. Code (50 characters) is required and indexed per
            // company without being unique. Four prices are required, while Margin and most
            // physical measures (weights, dimensions, Power, Debit, Temperature, Speed) are
            // nullable decimal(18,4). Cmup and Stock are required decimals. HasStockManagement is
            // a required bit, and the schema does not check it against Stock. FamilyId, UnitId,
            // VatId, DefaultWarehouseId and the other *Id columns carry no foreign keys. Etag
            // works as a rowversion concurrency token, as on CommercialDocuments.
            migrationBuilder.CreateTable(
                name: "Products",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Reference = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Designation = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BarCode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    ImagePath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    Category = table.Column<int>(type: "int", nullable: false),
                    CustomerId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    FamilyId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    UnitId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PackagingId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PackagingQuantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    PurchaseAccount = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    SalesAccount = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    PriceType = table.Column<int>(type: "int", nullable: false),
                    VatId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    BuyingPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    LogisticsPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    WithoutTaxPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Price = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Margin = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Cmup = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    HasStockManagement = table.Column<bool>(type: "bit", nullable: false),
                    Stock = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    MinimumStock = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    MaximumStock = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    DefaultWarehouseId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    NetWeight = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    GrossWeight = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Length = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Width = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Height = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Volume = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Power = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Debit = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Temperature = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Speed = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Warranty = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Observation = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Etag = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the principal for ProductPriceTiers and ProductWarehouses, both of
                    // which cascade on delete. Deleting a product therefore removes its price
                    // tiers and warehouse links in the same statement.
                    table.PrimaryKey("PK_Products", x => x.Id);
                });

            // A promotion applies a DiscountRate over a StartDate to EndDate range. The three
            // scope columns (ProductId, ProductFamilyId, CustomerFamilyId) are nullable and
            // unchecked, so any mix of them, including none, can be stored. Nothing prevents
            // overlapping promotions for the same product.
            migrationBuilder.CreateTable(
                name: "Promotions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    StartDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    EndDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ProductId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ProductFamilyId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CustomerFamilyId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    DiscountRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Promotions", x => x.Id);
                });

            // ReferenceDatas has no CompanyId, so its rows are shared by all companies. Rows are
            // grouped by the Type string and identified within a group by Code, but neither pair
            // is unique in the schema. Rate is nullable. Companies.LegalStatusId is the only
            // foreign key that points at this table; Thirds.LegalStatusId is a plain value.
            migrationBuilder.CreateTable(
                name: "ReferenceDatas",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Type = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Code = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    Rate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true)
                },
                constraints: table =>
                {
                    // Because Companies references this key with SetNull, deleting a reference row
                    // clears LegalStatusId on matching companies rather than being blocked.
                    table.PrimaryKey("PK_ReferenceDatas", x => x.Id);
                });

            // Roles is the principal for Permissions. The Users table's RoleId is not a foreign
            // key here, so deleting a role leaves users holding its Id.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.Id);
                });

            // StockMovements holds one row per stock change, each with a Quantity, UnitCost and
            // ValuationAmount. It keeps two timestamps: Date as datetime2 with no offset, and
            // OccurredAtUtc as datetimeoffset, which stores its offset alongside the value.
            // CounterpartyWarehouseId, SourceDocumentId and ReversesMovementId are nullable values
            // with no foreign keys, including ReversesMovementId, which points back into this same
            // table. The database therefore does not stop a movement from naming a missing or
            // already-reversed row.
            migrationBuilder.CreateTable(
                name: "StockMovements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Type = table.Column<int>(type: "int", nullable: false),
                    ProductId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CounterpartyWarehouseId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Quantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    UnitCost = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    ValuationAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    SourceDocumentId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Reason = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Reference = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    ReversesMovementId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    OccurredAtUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key. Lookups by company, product and warehouse use the
                    // non-unique index created below, which allows many movements per triple.
                    table.PrimaryKey("PK_StockMovements", x => x.Id);
                });

            // Thirds holds each third party, identified within a company by Type and Code; an
            // index covers that combination but does not make it unique. Bank details and contacts
            // are stored as JSON text in BankAccountJson and ContactsJson rather than as child
            // tables. Addresses is the one child table with a real foreign key back here. The tax
            // and register numbers (Ice, TaxIdentifier, TradeRegister, PatentNumber, CnssNumber)
            // are free nvarchar(max) text with no format checks.
            migrationBuilder.CreateTable(
                name: "Thirds",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Type = table.Column<int>(type: "int", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Category = table.Column<int>(type: "int", nullable: false),
                    ParentId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    FamilyId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    LegalStatusId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Ice = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TaxIdentifier = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TradeRegister = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PatentNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CnssNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Capital = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    AccountingCode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BankId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    BankAccountJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Mobile = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Fax = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    WebSite = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CommercialId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsExempt = table.Column<bool>(type: "bit", nullable: false),
                    GuaranteedCredit = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    DiscountRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    PaymentTermId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Observation = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ContactsJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Deleting a Thirds row cascades to every Addresses row whose ThirdId matches
                    // it, as set in the Addresses constraint further down.
                    table.PrimaryKey("PK_Thirds", x => x.Id);
                });

            // The unique index created below on UserName covers the whole table, not each company.
            // The same user name cannot exist in two companies. PasswordHash is required text
            // whose format the schema leaves open. RoleId is not a foreign key, while UserSessions
            // and UserAccess both hold cascading foreign keys to this Id.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    FullName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    IsAdmin = table.Column<bool>(type: "bit", nullable: false),
                    IsSalesperson = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Warehouses pairs a company-scoped Code and Name with a required IsDefault bit.
            // Nothing limits how many warehouses in a company may be flagged as default.
            migrationBuilder.CreateTable(
                name: "Warehouses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Location = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsDefault = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Warehouses", x => x.Id);
                });

            // This is the first table with a foreign key, so it is created only after
            // CommercialDocuments. Charges have no CompanyId of their own; their company comes
            // through DocumentId. Rate is nullable and Amount is required. VatRate is a stored
            // number in its own right; the database does not read it from VatId.
            migrationBuilder.CreateTable(
                name: "CommercialDocumentCharges",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LineNumber = table.Column<int>(type: "int", nullable: false),
                    ChargeTypeId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Label = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: false),
                    Rate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    VatId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    VatRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    // The key is Id, not DocumentId plus LineNumber, so two charges on one
                    // document may share a LineNumber.
                    table.PrimaryKey("PK_CommercialDocumentCharges", x => x.Id);
                    // With Cascade, deleting a CommercialDocuments row deletes its charges in the
                    // same statement. This also means Down must drop this table before
                    // CommercialDocuments, or SQL Server refuses the drop.
                    table.ForeignKey(
                        name: "FK_CommercialDocumentCharges_CommercialDocuments_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "CommercialDocuments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each document line stores its own Designation, UnitPrice, DiscountRate, VatRate,
            // WithoutTaxAmount and CostPrice. The database computes none of these from Products or
            // from the other columns. ProductId is required but is not a foreign key, so deleting
            // a product leaves existing lines unchanged. SourceDocumentId is a nullable value with
            // no constraint.
            migrationBuilder.CreateTable(
                name: "CommercialDocumentLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SourceDocumentId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    LineNumber = table.Column<int>(type: "int", nullable: false),
                    ProductId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Reference = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Designation = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Quantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    UnitId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    UnitPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    DiscountRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    VatId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    VatRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    WithoutTaxAmount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    CostPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommercialDocumentLines", x => x.Id);
                    // Cascade ties the lines' lifetime to their document. The DocumentId index
                    // created below lets SQL Server find the rows to delete without scanning the
                    // whole table.
                    table.ForeignKey(
                        name: "FK_CommercialDocumentLines_CommercialDocuments_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "CommercialDocuments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Document-level taxes by TaxTypeId. Both Rate and Amount are required here, and
            // ProductId is nullable, so a tax row can stand for the whole document or for a single
            // product.
            migrationBuilder.CreateTable(
                name: "CommercialDocumentTaxes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LineNumber = table.Column<int>(type: "int", nullable: false),
                    TaxTypeId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Label = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: false),
                    ProductId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Rate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CommercialDocumentTaxes", x => x.Id);
                    // Like charges and lines, document taxes cascade from CommercialDocuments. A
                    // document delete therefore removes these three child tables together, while
                    // its attachments and payment allocations stay.
                    table.ForeignKey(
                        name: "FK_CommercialDocumentTaxes_CommercialDocuments_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "CommercialDocuments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PaymentAllocations links one payment to one document with an Amount. AllocatedAtUtc
            // is a datetimeoffset, so it keeps its offset. Only PaymentId is a foreign key.
            // DocumentId is indexed but unchecked, so deleting a document leaves its allocations,
            // while deleting a payment removes them.
            migrationBuilder.CreateTable(
                name: "PaymentAllocations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PaymentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    AllocatedAtUtc = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    // The key is Id alone, so the same payment can be allocated to the same
                    // document more than once.
                    table.PrimaryKey("PK_PaymentAllocations", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PaymentAllocations_Payments_PaymentId",
                        column: x => x.PaymentId,
                        principalTable: "Payments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Quantity price breaks for a product, optionally limited to one customer family. No
            // unique index covers ProductId, CustomerFamilyId and MinimumQuantity, so two tiers
            // with the same threshold can coexist. The schema has no rule for choosing between
            // them.
            migrationBuilder.CreateTable(
                name: "ProductPriceTiers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ProductId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CustomerFamilyId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    MinimumQuantity = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    WithoutTaxPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductPriceTiers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProductPriceTiers_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A pure join table with no Id column; each row states that one product is linked to
            // one warehouse.
            migrationBuilder.CreateTable(
                name: "ProductWarehouses",
                columns: table => new
                {
                    ProductId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    // ProductId is the leading column of the composite key. The key's index
                    // therefore already serves lookups and cascade deletes by ProductId, which is
                    // why no separate index is created for it below. The key also rejects a second
                    // link for the same product and warehouse.
                    table.PrimaryKey("PK_ProductWarehouses", x => new { x.ProductId, x.WarehouseId });
                    // Only ProductId is a foreign key. WarehouseId is unchecked, so deleting a
                    // warehouse does not remove its links here.
                    table.ForeignKey(
                        name: "FK_ProductWarehouses_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Permissions has no Id; a permission is just a Name attached to a role.
            migrationBuilder.CreateTable(
                name: "Permissions",
                columns: table => new
                {
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a role hold each Name at most once. With RoleId as
                    // the leading column, the key's index also covers the foreign key below.
                    table.PrimaryKey("PK_Permissions", x => new { x.RoleId, x.Name });
                    // Deleting a role removes all of its permission rows through this cascade.
                    table.ForeignKey(
                        name: "FK_Permissions_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Addresses belong either to a third party, through a nullable ThirdId, or to nothing.
            // A row with a null ThirdId is unaffected by deletes in Thirds. Such a row can still
            // be referenced from Companies.AddressId, because that link is held on the Companies
            // side. Type is an int code.
            migrationBuilder.CreateTable(
                name: "Addresses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Label = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Line1 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: false),
                    Line2 = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    City = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    ZipCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    Country = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Type = table.Column<int>(type: "int", nullable: false),
                    ThirdId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Addresses", x => x.Id);
                    // Cascade from Thirds combines with SetNull on Companies. If a company points
                    // at an address owned by a third party, deleting that third party deletes the
                    // address and then clears the company's AddressId.
                    table.ForeignKey(
                        name: "FK_Addresses_Thirds_ThirdId",
                        column: x => x.ThirdId,
                        principalTable: "Thirds",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserSessions is keyed by the token hash string, capped at 64 characters, so each
            // hash maps to exactly one row and inserting it twice fails. ExpiresAt is stored as
            // datetime2. No schema rule removes rows after they expire.
            migrationBuilder.CreateTable(
                name: "UserSessions",
                columns: table => new
                {
                    TokenHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserSessions", x => x.TokenHash);
                    // A user's sessions are deleted together with the user. The UserId index
                    // created below supports this cascade and lookups of all sessions for a user.
                    table.ForeignKey(
                        name: "FK_UserSessions_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Companies must be created after both Addresses and ReferenceDatas because it holds
            // foreign keys to each. Code (50 characters) and Name (200) are required. The
            // registration numbers, the bank account and the contact fields are unconstrained
            // nvarchar(max). The table carries the same created and updated audit columns as
            // Products and CommercialDocuments, but no Etag.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Code = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    LegalStatusId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IceNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RcNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IfNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TpNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CnssNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Capital = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    BankAccount = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Mobile = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Fax = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LogoPath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    AddressId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Companies", x => x.Id);
                    // SetNull requires AddressId to be nullable, which it is. Deleting an address
                    // leaves the company in place with no address instead of failing or deleting
                    // the company.
                    table.ForeignKey(
                        name: "FK_Companies_Addresses_AddressId",
                        column: x => x.AddressId,
                        principalTable: "Addresses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Same SetNull behaviour for the legal status reference. Removing a
                    // ReferenceDatas row clears LegalStatusId on any company that used it.
                    table.ForeignKey(
                        name: "FK_Companies_ReferenceDatas_LegalStatusId",
                        column: x => x.LegalStatusId,
                        principalTable: "ReferenceDatas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // UserAccess grants Rights, stored as one int, per user, company and module. Both of
            // its foreign keys cascade. Deleting either the user or the company removes the
            // matching access rows, and this is the one place where CompanyId is enforced against
            // Companies.
            migrationBuilder.CreateTable(
                name: "UserAccess",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CompanyId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Module = table.Column<int>(type: "int", nullable: false),
                    Rights = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The three-part key means a user has at most one Rights value per company and
                    // module; giving different rights means updating that row. With UserId
                    // leading, the key's index covers lookups by user, so only CompanyId needs the
                    // extra index created below.
                    table.PrimaryKey("PK_UserAccess", x => new { x.UserId, x.CompanyId, x.Module });
                    table.ForeignKey(
                        name: "FK_UserAccess_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UserAccess_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes are added last, once every table and column they cover exists. This one
            // supports both the cascade from Thirds and fetching a third party's addresses.
            migrationBuilder.CreateIndex(
                name: "IX_Addresses_ThirdId",
                table: "Addresses",
                column: "ThirdId");

            // Company first, then OccurredAt. A query for one company's entries over a time range
            // can seek straight to that range and read rows already ordered by time.
            migrationBuilder.CreateIndex(
                name: "IX_AuditEntries_CompanyId_OccurredAt",
                table: "AuditEntries",
                columns: new[] { "CompanyId", "OccurredAt" });

            migrationBuilder.CreateIndex(
                name: "IX_CommercialDocumentCharges_DocumentId",
                table: "CommercialDocumentCharges",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_CommercialDocumentLines_DocumentId",
                table: "CommercialDocumentLines",
                column: "DocumentId");

            // This index is not unique, so the database accepts two documents of the same type
            // with the same Number in one company. It speeds lookups but does not enforce
            // numbering.
            migrationBuilder.CreateIndex(
                name: "IX_CommercialDocuments_CompanyId_DocumentType_Number",
                table: "CommercialDocuments",
                columns: new[] { "CompanyId", "DocumentType", "Number" });

            migrationBuilder.CreateIndex(
                name: "IX_CommercialDocumentTaxes_DocumentId",
                table: "CommercialDocumentTaxes",
                column: "DocumentId");

            // SQL Server does not index foreign key columns by itself. This index and the
            // LegalStatusId one that follows let the SetNull actions find the affected companies
            // without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_Companies_AddressId",
                table: "Companies",
                column: "AddressId");

            migrationBuilder.CreateIndex(
                name: "IX_Companies_LegalStatusId",
                table: "Companies",
                column: "LegalStatusId");

            // DocumentId here has no foreign key, so this index serves only lookups of a
            // document's attachments.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentAttachments_DocumentId",
                table: "DocumentAttachments",
                column: "DocumentId");

            // This is one of the two unique indexes in Up. Inserting a second balance for an
            // existing company, product and warehouse fails with a duplicate key error. A writer
            // must update the existing row instead.
            migrationBuilder.CreateIndex(
                name: "IX_InventoryBalances_CompanyId_ProductId_WarehouseId",
                table: "InventoryBalances",
                columns: new[] { "CompanyId", "ProductId", "WarehouseId" },
                unique: true);

            // Indexes both ends of an allocation: this one finds the allocations for a document,
            // and the next one finds those for a payment and supports the payment cascade.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentAllocations_DocumentId",
                table: "PaymentAllocations",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_PaymentAllocations_PaymentId",
                table: "PaymentAllocations",
                column: "PaymentId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductPriceTiers_ProductId",
                table: "ProductPriceTiers",
                column: "ProductId");

            // Not unique, so two products in one company may share a Code. The index only speeds
            // lookups by company and code.
            migrationBuilder.CreateIndex(
                name: "IX_Products_CompanyId_Code",
                table: "Products",
                columns: new[] { "CompanyId", "Code" });

            // Same column order as the unique balance index, but not unique, since one product in
            // one warehouse collects many movements.
            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_CompanyId_ProductId_WarehouseId",
                table: "StockMovements",
                columns: new[] { "CompanyId", "ProductId", "WarehouseId" });

            // Covers company, Type and Code in that order. A query that filters on CompanyId and
            // Code without Type can use only the CompanyId part of it.
            migrationBuilder.CreateIndex(
                name: "IX_Thirds_CompanyId_Type_Code",
                table: "Thirds",
                columns: new[] { "CompanyId", "Type", "Code" });

            // Needed because CompanyId is not the leading column of the UserAccess key. It serves
            // the Companies cascade and queries for everyone with access to a company.
            migrationBuilder.CreateIndex(
                name: "IX_UserAccess_CompanyId",
                table: "UserAccess",
                column: "CompanyId");

            // Unique over the whole Users table. Whether "Admin" and "admin" count as the same
            // name depends on the column's collation; under a case-insensitive collation the
            // second insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_Users_UserName",
                table: "Users",
                column: "UserName",
                unique: true);

            // Supports the cascade from Users and queries for all sessions of one user, since the
            // table's key is the token hash rather than UserId.
            migrationBuilder.CreateIndex(
                name: "IX_UserSessions_UserId",
                table: "UserSessions",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down deletes every table and, with them, their data and indexes. It must drop each
            // table that holds a foreign key before the table that key points to, because SQL
            // Server refuses to drop a table that is still referenced. Tables with no foreign keys
            // in either direction, such as AuditEntries, can go at any point.
            migrationBuilder.DropTable(
                name: "AuditEntries");

            // The three document child tables are dropped here, well before CommercialDocuments,
            // which appears only later in the list.
            migrationBuilder.DropTable(
                name: "CommercialDocumentCharges");

            migrationBuilder.DropTable(
                name: "CommercialDocumentLines");

            migrationBuilder.DropTable(
                name: "CommercialDocumentTaxes");

            migrationBuilder.DropTable(
                name: "CommissionRates");

            migrationBuilder.DropTable(
                name: "DocumentAttachments");

            migrationBuilder.DropTable(
                name: "Exercices");

            migrationBuilder.DropTable(
                name: "InventoryBalances");

            migrationBuilder.DropTable(
                name: "NumberingPolicies");

            // PaymentAllocations goes before Payments for the same foreign key reason.
            migrationBuilder.DropTable(
                name: "PaymentAllocations");

            migrationBuilder.DropTable(
                name: "PaymentMethods");

            migrationBuilder.DropTable(
                name: "PaymentReminders");

            migrationBuilder.DropTable(
                name: "PaymentTerms");

            // Permissions, and below it the price tier and warehouse link tables, are dropped
            // before their principals Roles and Products.
            migrationBuilder.DropTable(
                name: "Permissions");

            migrationBuilder.DropTable(
                name: "ProductPriceTiers");

            migrationBuilder.DropTable(
                name: "ProductWarehouses");

            migrationBuilder.DropTable(
                name: "Promotions");

            migrationBuilder.DropTable(
                name: "StockMovements");

            // UserAccess references both Companies and Users, and UserSessions references Users.
            // Both must be gone before either principal is dropped.
            migrationBuilder.DropTable(
                name: "UserAccess");

            migrationBuilder.DropTable(
                name: "UserSessions");

            migrationBuilder.DropTable(
                name: "Warehouses");

            // By this point no table references CommercialDocuments, Payments, Roles or Products,
            // so they can be dropped in any order among themselves.
            migrationBuilder.DropTable(
                name: "CommercialDocuments");

            migrationBuilder.DropTable(
                name: "Payments");

            migrationBuilder.DropTable(
                name: "Roles");

            migrationBuilder.DropTable(
                name: "Products");

            // Companies still references Addresses and ReferenceDatas, so it goes before both of
            // them.
            migrationBuilder.DropTable(
                name: "Companies");

            migrationBuilder.DropTable(
                name: "Users");

            // Addresses holds the last foreign key, to Thirds, so it must be dropped before
            // Thirds.
            migrationBuilder.DropTable(
                name: "Addresses");

            migrationBuilder.DropTable(
                name: "ReferenceDatas");

            // Thirds is dropped last, since Addresses was the only table that referenced it.
            migrationBuilder.DropTable(
                name: "Thirds");
        }
    }
}
