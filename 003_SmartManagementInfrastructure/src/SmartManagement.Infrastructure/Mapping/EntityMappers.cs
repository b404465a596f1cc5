using System.Text.Json;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Mapping;

/// <summary>
/// Mapping between domain aggregates (SmartManagement.Domain) and EF entities (Infrastructure).
/// Domain: richer aggregates with row versions (optimistic locking: concurrency tokens preserved as Base64 strings).
/// </summary>
internal static class EntityMappers
{
    // ─── Third ───────────────────────────────────────────────────────────────

    public static Third ToDomain(this ThirdEntity e)
    {
        // The audit values passed here are applied again by RestoreAudit at the end. Enum columns
        // are stored as int and the cast does not check them, so an unknown number becomes an
        // undefined ThirdType value rather than an error.
        var third = new Third(
            e.Id,
            e.CompanyId,
            (ThirdType)e.Type,
            e.Code,
            e.Name,
            e.CreatedAt,
            e.UpdatedAt,
            e.CreatedBy,
            e.UpdatedBy);

        // Each setter receives the stored columns as they are, and ToEntity reads the same
        // properties back. A change to one side of a field therefore needs the matching change on
        // the other.
        third.SetDetails(e.LegalStatusId, e.AccountingCode);
        // Category comes back from its int column through the same unchecked cast as Type.
        third.SetClassification((ThirdCategory)e.Category, e.ParentId, e.FamilyId);
        third.SetLegalIdentifiers(e.Ice, e.TaxIdentifier, e.TradeRegister, e.PatentNumber, e.CnssNumber, e.Capital);
        // A null or empty BankAccountJson yields no bank account. Otherwise the JSON is
        // deserialized, which throws JsonException on malformed text and gives null for the JSON
        // literal null.
        third.SetBank(
            e.BankId,
            string.IsNullOrEmpty(e.BankAccountJson)
                ? null
                : JsonSerializer.Deserialize<BankAccount>(e.BankAccountJson!));
        third.SetContactInfo(e.Phone, e.Mobile, e.Fax, e.Email, e.WebSite);
        third.SetCommercialTerms(e.CommercialId, e.IsExempt, e.GuaranteedCredit);
        third.SetDefaultDiscount(e.DiscountRate);
        third.SetPaymentTerm(e.PaymentTermId);
        third.SetObservation(e.Observation);

        // Contacts live in one JSON column rather than in rows. Null or empty text means no
        // contacts, which matches ToEntity writing null when the list is empty.
        if (!string.IsNullOrEmpty(e.ContactsJson))
        {
            var contacts = JsonSerializer.Deserialize<List<Contact>>(e.ContactsJson!);
            // Deserialize returns null when the column holds the JSON literal null, so the list is
            // checked before it is used.
            if (contacts is not null)
            {
                foreach (var c in contacts)
                {
                    // Contacts are added one at a time through AddContact, in their JSON array
                    // order, rather than assigned as a collection.
                    third.AddContact(c);
                }
            }
        }

        third.ReplaceAddresses(e.Addresses
            .OrderBy(a => a.Type)
            .ThenBy(a => a.Label)
            .Select(a => a.ToDomain()!));

        // Active status is applied after all the other setters.
        third.SetActiveStatus(e.IsActive);
        // RestoreAudit runs last so that the stored audit values are the ones the aggregate keeps,
        // even if an earlier call in this method touches them.
        third.RestoreAudit(e.CreatedAt, e.UpdatedAt, e.CreatedBy, e.UpdatedBy);

        return third;
    }

    /// <summary>
    /// Builds a new entity on every call, copying scalar fields directly and turning enums into
    /// ints.
    /// </summary>
    public static ThirdEntity ToEntity(this Third d)
    {
        return new ThirdEntity
        {
            Id = d.Id,
            CompanyId = d.CompanyId,
            Type = (int)d.Type,
            Code = d.Code,
            Name = d.Name,
            Category = (int)d.Category,
            ParentId = d.ParentId,
            FamilyId = d.FamilyId,
            LegalStatusId = d.LegalStatusId,
            Ice = d.Ice,
            TaxIdentifier = d.TaxIdentifier,
            TradeRegister = d.TradeRegister,
            PatentNumber = d.PatentNumber,
            CnssNumber = d.CnssNumber,
            Capital = d.Capital,
            AccountingCode = d.AccountingCode,
            BankId = d.BankId,
            BankAccountJson = d.BankAccount is null
                ? null
                : JsonSerializer.Serialize(d.BankAccount),
            Phone = d.Phone,
            Mobile = d.Mobile,
            Fax = d.Fax,
            Email = d.Email,
            WebSite = d.WebSite,
            CommercialId = d.CommercialId,
            IsExempt = d.IsExempt,
            GuaranteedCredit = d.GuaranteedCredit,
            DiscountRate = d.DiscountRate,
            PaymentTermId = d.PaymentTermId,
            Observation = d.Observation,
            ContactsJson = d.Contacts.Any()
                ? JsonSerializer.Serialize(d.Contacts)
                : null,
            Addresses = new List<AddressEntity>(d.Addresses.Select(a => a.ToEntity())),
            IsActive = d.IsActive,
            CreatedAt = d.CreatedAt,
            UpdatedAt = d.UpdatedAt,
            CreatedBy = d.CreatedBy,
            UpdatedBy = d.UpdatedBy
        };
    }

    // ─── Reference data / addresses ──────────────────────────────────────────

    internal static ReferenceData? ToDomain(this ReferenceDataEntity e) =>
        e is null ? null : new ReferenceData(e.Id, e.Type, e.Code, e.Description);

    internal static Address? ToDomain(this AddressEntity e) =>
        e is null ? null : new Address(e.Id, e.Label, e.Line1, e.Line2, e.City, e.ZipCode, e.Country, (AddressType)e.Type);

    // ─── Company ─────────────────────────────────────────────────────────────

    public static Company ToDomain(this CompanyEntity e)
    {
        // The company keeps its bank account as JSON text in a column named BankAccount, and that
        // text is parsed only when it is non-empty.
        BankAccount? bankAccount = null;
        if (!string.IsNullOrEmpty(e.BankAccount))
        {
            bankAccount = JsonSerializer.Deserialize<BankAccount>(e.BankAccount!);
        }

        // LegalStatus is read as a whole object, while ToEntity writes back only LegalStatusId, so
        // the reference data itself is never written from here.
        return new Company(
            e.Id,
            e.Name,
            e.Code,
            ToDomain(e.LegalStatus),
            e.IceNumber,
            e.RcNumber,
            e.IfNumber,
            e.TpNumber,
            e.CnssNumber,
            e.Capital,
            bankAccount,
            e.Mobile,
            e.Phone,
            e.Fax,
            e.Email,
            e.LogoPath,
            e.IsActive,
            ToDomain(e.Address),
            e.CreatedAt,
            e.UpdatedAt,
            e.CreatedBy,
            e.UpdatedBy);
    }

    /// <summary>
    /// Serves both company and third-party addresses; the address type goes back to its int column.
    /// </summary>
    public static AddressEntity ToEntity(this Address d) => new()
    {
        Id = d.Id,
        Label = d.Label,
        Line1 = d.Line1,
        Line2 = d.Line2,
        City = d.City,
        ZipCode = d.ZipCode,
        Country = d.Country,
        Type = (int)d.Type
    };

    /// <summary>
    /// Maps the company field for field, except that LegalStatus is reduced to its Id (null when
    /// absent) and Address is converted only when present.
    /// </summary>
    public static CompanyEntity ToEntity(this Company d)
    {
        return new CompanyEntity
        {
            Id = d.Id,
            Name = d.Name,
            Code = d.Code,
            LegalStatusId = d.LegalStatus?.Id,
            IceNumber = d.IceNumber,
            RcNumber = d.RcNumber,
            IfNumber = d.IfNumber,
            TpNumber = d.TpNumber,
            CnssNumber = d.CnssNumber,
            Capital = d.Capital,
            BankAccount = d.BankAccount is null
                ? null
                : JsonSerializer.Serialize(d.BankAccount),
            Mobile = d.Mobile,
            Phone = d.Phone,
            Fax = d.Fax,
            Email = d.Email,
            LogoPath = d.LogoPath,
            IsActive = d.IsActive,
            Address = d.Address?.ToEntity(),
            CreatedAt = d.CreatedAt,
            UpdatedAt = d.UpdatedAt,
            CreatedBy = d.CreatedBy,
            UpdatedBy = d.UpdatedBy
        };
    }

    // ─── Product ─────────────────────────────────────────────────────────────

    public static Product ToDomain(this ProductEntity e)
    {
        // The row-version bytes become a Base64 string for the aggregate. For example, the three
        // bytes 1, 2, 3 become "AQID", and a null token, as on a row never saved, stays null.
        var product = new Product(e.Id, e.CompanyId, e.Code, e.Designation, e.Etag is null ? null : Convert.ToBase64String(e.Etag));

        product.SetIdentification(e.Reference, e.Description, e.BarCode, e.ImagePath);
        // Status and Category are unchecked casts from int columns.
        product.SetStatus((ProductStatus)e.Status);
        product.SetClassification(
            (ProductCategory)e.Category,
            e.CustomerId,
            e.FamilyId,
            e.UnitId,
            e.PackagingId);

        product.SetPackagingQuantity(e.PackagingQuantity);
        product.SetAccounting(e.PurchaseAccount, e.SalesAccount);
        // The five price columns are packed into one ProductPrices value in constructor order,
        // with Cmup passed beside it.
        product.RestorePricing(
            (PriceType)e.PriceType,
            e.VatId,
            new ProductPrices(e.BuyingPrice, e.LogisticsPrice, e.WithoutTaxPrice, e.Price, e.Margin),
            e.Cmup);
        // Stock settings are applied before RestoreStock puts back the stored quantity.
        product.SetStockManagement(e.HasStockManagement, e.MinimumStock, e.MaximumStock);
        product.RestoreStock(e.Stock);
        // The ten specification columns are packed into one ProductSpecifications value, and
        // ToEntity unpacks them from the same properties.
        product.SetSpecifications(new ProductSpecifications(
            e.NetWeight,
            e.GrossWeight,
            e.Length,
            e.Width,
            e.Height,
            e.Volume,
            e.Power,
            e.Debit,
            e.Temperature,
            e.Speed));
        product.SetAdditionalInfo(e.Warranty, e.Observation);
        // Price tiers keep their stored Ids, while warehouses are rebuilt from the join rows as
        // bare WarehouseId values.
        product.ReplacePriceTiers(e.PriceTiers.Select(t => new ProductPriceTier(t.Id, t.CustomerFamilyId, t.MinimumQuantity, t.WithoutTaxPrice)));
        product.ReplaceWarehouses(e.Warehouses.Select(w => w.WarehouseId));
        // When no default warehouse is stored, this passes the aggregate's own current
        // DefaultWarehouseId. That value is read after ReplaceWarehouses has run, so the fallback
        // depends on this call staying after the warehouse list is set.
        product.SetDefaultWarehouse(e.DefaultWarehouseId ?? product.DefaultWarehouseId);
        // Audit fields are restored last, after all the setters.
        product.RestoreAudit(e.CreatedAt, e.UpdatedAt, e.CreatedBy, e.UpdatedBy);

        return product;
    }

    public static ProductEntity ToEntity(this Product d)
    {
        // The specifications are read once into a local and then unpacked into ten columns.
        var spec = d.Specifications;
        // Etag is decoded from Base64 back to bytes, and a string that is not valid Base64 makes
        // FromBase64String throw FormatException. Warehouse join rows and price tier rows each get
        // ProductId set to this product's Id, and only price tiers carry their own Id.
        return new ProductEntity
        {
            Id = d.Id,
            CompanyId = d.CompanyId,
            Code = d.Code,
            Reference = d.Reference,
            Designation = d.Designation,
            Description = d.Description,
            BarCode = d.BarCode,
            ImagePath = d.ImagePath,
            Status = (int)d.Status,
            Category = (int)d.Category,
            CustomerId = d.CustomerId,
            FamilyId = d.FamilyId,
            UnitId = d.UnitId,
            PackagingId = d.PackagingId,
            PackagingQuantity = d.PackagingQuantity,
            PurchaseAccount = d.PurchaseAccount,
            SalesAccount = d.SalesAccount,
            PriceType = (int)d.PriceType,
            VatId = d.VatId,

            BuyingPrice = d.Prices.BuyingPrice,
            LogisticsPrice = d.Prices.LogisticsPrice,
            WithoutTaxPrice = d.Prices.WithoutTaxPrice,
            Price = d.Prices.Price,
            Margin = d.Prices.Margin,
            Cmup = d.Cmup,

            HasStockManagement = d.HasStockManagement,
            Stock = d.Stock,
            MinimumStock = d.MinimumStock,
            MaximumStock = d.MaximumStock,
            DefaultWarehouseId = d.DefaultWarehouseId,

            NetWeight = spec.NetWeight,
            GrossWeight = spec.GrossWeight,
            Length = spec.Length,
            Width = spec.Width,
            Height = spec.Height,
            Volume = spec.Volume,

            Power = spec.Power,
            Debit = spec.Debit,
            Temperature = spec.Temperature,
            Speed = spec.Speed,

            Warranty = d.Warranty,
            Observation = d.Observation,
            Etag = d.Etag is null ? null : Convert.FromBase64String(d.Etag),

            Warehouses = new List<ProductWarehouseEntity>(
                d.WarehouseIds.Select(id => new ProductWarehouseEntity
                {
                    ProductId = d.Id,
                    WarehouseId = id
                })),
            PriceTiers = new List<ProductPriceTierEntity>(
                d.PriceTiers.Select(t => new ProductPriceTierEntity
                {
                    Id = t.Id,
                    ProductId = d.Id,
                    CustomerFamilyId = t.CustomerFamilyId,
                    MinimumQuantity = t.MinimumQuantity,
                    WithoutTaxPrice = t.WithoutTaxPrice
                })),

            CreatedAt = d.CreatedAt,
            UpdatedAt = d.UpdatedAt,
            CreatedBy = d.CreatedBy,
            UpdatedBy = d.UpdatedBy
        };
    }

    // ─── Warehouse / Payment term / method / Numbering policy ────────────────

    public static Warehouse ToDomain(this WarehouseEntity e)
    {
        // The default flag is not a constructor argument, so SetDefault applies it after
        // construction.
        var d = new Warehouse(e.Id, e.CompanyId, e.Code, e.Name, e.Location);
        d.SetDefault(e.IsDefault);
        return d;
    }

    public static WarehouseEntity ToEntity(this Warehouse d) => new()
    {
        Id = d.Id,
        CompanyId = d.CompanyId,
        Code = d.Code,
        Name = d.Name,
        Location = d.Location,
        IsDefault = d.IsDefault
    };

    public static PaymentTerm ToDomain(this PaymentTermEntity e) =>
        new(e.Id, e.CompanyId, e.Name, e.Days);

    public static PaymentTermEntity ToEntity(this PaymentTerm d) => new()
    {
        Id = d.Id,
        CompanyId = d.CompanyId,
        Name = d.Name,
        Days = d.Days
    };

    public static PaymentMethod ToDomain(this PaymentMethodEntity e) =>
        new(e.Id, e.CompanyId, e.Name, e.IsActive);

    public static PaymentMethodEntity ToEntity(this PaymentMethod d) => new()
    {
        Id = d.Id,
        CompanyId = d.CompanyId,
        Name = d.Name,
        IsActive = d.IsActive
    };

    /// <summary>
    /// NextSequence is copied as a plain value in both directions, and this mapper never increments
    /// it. DocumentType is an unchecked cast from int.
    /// </summary>
    public static NumberingPolicy ToDomain(this NumberingPolicyEntity e) =>
        new(e.Id, e.CompanyId, (NumberingType)e.DocumentType, e.Prefix, e.NextSequence);

    public static NumberingPolicyEntity ToEntity(this NumberingPolicy d) => new()
    {
        Id = d.Id,
        CompanyId = d.CompanyId,
        DocumentType = (int)d.DocumentType,
        Prefix = d.Prefix,
        NextSequence = d.NextSequence
    };

    // ─── Exercice / Identity ─────────────────────────────────────────────────

    public static Exercice ToDomain(this ExerciceEntity e) =>
        new(e.Id, e.CompanyId, e.Label, e.StartDate, e.EndDate, (ExerciceStatus)e.Status);

    /// <summary>
    /// Status goes to its int column, and StartDate and EndDate are copied without conversion.
    /// </summary>
    public static ExerciceEntity ToEntity(this Exercice d) => new()
    {
        Id = d.Id,
        CompanyId = d.CompanyId,
        Label = d.Label,
        StartDate = d.StartDate,
        EndDate = d.EndDate,
        Status = (int)d.Status
    };

    /// <summary>
    /// Turns a single permission name into one row owned by roleId. A role's permissions are saved
    /// as one such row per name, separately from RoleEntity.
    /// </summary>
    public static PermissionEntity ToEntity(this string permission, Guid roleId) =>
        new()
        {
            RoleId = roleId,
            Name = permission
        };

    /// <summary>
    /// Permissions are not held on RoleEntity, so they are passed in. The spread enumerates them
    /// once into a new collection at this point, which runs any lazy query that was passed.
    /// </summary>
    public static Role ToDomain(this RoleEntity e, IEnumerable<string> permissions) =>
        new(e.Id, e.CompanyId, e.Name, [.. permissions]);

    /// <summary>
    /// Writes only the role's own columns; its permissions go through the string ToEntity overload
    /// instead.
    /// </summary>
    public static RoleEntity ToEntity(this Role d) => new()
    {
        Id = d.Id,
        CompanyId = d.CompanyId,
        Name = d.Name
    };

    /// <summary>
    /// PasswordHash is copied exactly as stored, and no hashing happens here.
    /// </summary>
    public static User ToDomain(this UserEntity e) =>
        new(e.Id, e.CompanyId, e.UserName, e.PasswordHash, e.RoleId);

    public static UserEntity ToEntity(this User d) => new()
    {
        Id = d.Id,
        CompanyId = d.CompanyId,
        UserName = d.UserName,
        PasswordHash = d.PasswordHash,
        RoleId = d.RoleId
    };

    // ─── Commercial documents ────────────────────────────────────────────────

    public static CommercialDocument ToDomain(this CommercialDocumentEntity e)
    {
        // The stored DateTime becomes a DateOnly, dropping any time of day, and ToEntity writes it
        // back at midnight. The Etag bytes are converted to Base64 in the same way as for
        // products.
        var doc = new CommercialDocument(
            e.Id,
            e.CompanyId,
            (DocumentType)e.DocumentType,
            e.Number,
            DateOnly.FromDateTime(e.Date),
            e.ThirdId,
            e.ExerciceId,
            e.ParentId,
            e.Etag is null ? null : Convert.ToBase64String(e.Etag),
            e.SourceIds);

        doc.SetDetails(
            e.Reference,
            e.CommercialId,
            e.ConditionId,
            e.ShippingModeId,
            e.ProjectId,
            e.Notes);
        // Lines are restored in LineNumber order. ToEntity renumbers them from their list
        // position, so the order the aggregate holds is the order that survives a save and reload.
        doc.ReplaceLines(e.Lines
            .OrderBy(l => l.LineNumber)
            .Select(l => new CommercialDocumentLine(
                l.Id,
                l.ProductId,
                l.Reference,
                l.Designation,
                l.Quantity,
                l.UnitId,
                l.UnitPrice,
                l.DiscountRate,
                l.VatId,
                l.VatRate,
                l.CostPrice,
                l.SourceDocumentId)));
        // Taxes and charges use the same LineNumber ordering as the lines.
        doc.ReplaceTaxes(e.Taxes
            .OrderBy(t => t.LineNumber)
            .Select(t => new DocumentTaxLine(t.Id, t.TaxTypeId, t.Label, t.ProductId, t.Rate, t.Amount)));
        doc.ReplaceCharges(e.Charges
            .OrderBy(c => c.LineNumber)
            .Select(c => new DocumentChargeLine(c.Id, c.ChargeTypeId, c.Label, c.Rate, c.Amount, c.VatId, c.VatRate)));
        // Adjustments and the returns-stock flag are applied after the line, tax and charge
        // collections are in place.
        doc.SetAdjustments(e.Discount, e.RetentionRate);
        doc.SetReturnsStock(e.ReturnsStock);
        // Status and the audit fields come back together, last, through RestoreState.
        doc.RestoreState((DocumentStatus)e.Status, e.CreatedAt, e.UpdatedAt, e.CreatedBy, e.UpdatedBy);

        return doc;
    }

    public static CommercialDocumentEntity ToEntity(this CommercialDocument d)
    {
        // LineNumber is index + 1 for lines, taxes and charges. A document with three lines
        // therefore stores 1, 2 and 3 in the list's order, whatever numbers were loaded. SourceIds
        // is copied into a new array.
        return new CommercialDocumentEntity
        {
            Id = d.Id,
            CompanyId = d.CompanyId,
            DocumentType = (int)d.Type,
            Number = d.Number,
            Reference = d.Reference,
            Date = d.Date.ToDateTime(TimeOnly.MinValue),
            Status = (int)d.Status,
            ThirdId = d.ThirdId,
            ExerciceId = d.ExerciceId,
            ParentId = d.ParentId,
            SourceIds = d.SourceIds.ToArray(),
            CommercialId = d.CommercialId,
            ConditionId = d.ConditionId,
            ShippingModeId = d.ShippingModeId,
            ProjectId = d.ProjectId,
            Notes = d.Notes,
            Discount = d.Discount,
            Taxes = new List<CommercialDocumentTaxEntity>(d.Taxes.Select((t, index) => new CommercialDocumentTaxEntity
            {
                Id = t.Id,
                DocumentId = d.Id,
                LineNumber = index + 1,
                TaxTypeId = t.TaxTypeId,
                Label = t.Label,
                ProductId = t.ProductId,
                Rate = t.Rate,
                Amount = t.Amount
            })),
            Charges = new List<CommercialDocumentChargeEntity>(d.Charges.Select((c, index) => new CommercialDocumentChargeEntity
            {
                Id = c.Id,
                DocumentId = d.Id,
                LineNumber = index + 1,
                ChargeTypeId = c.ChargeTypeId,
                Label = c.Label,
                Rate = c.Rate,
                Amount = c.Amount,
                VatId = c.VatId,
                VatRate = c.VatRate
            })),
            OthersTaxesAmount = d.Totals.OthersTaxesAmount,
            OtherExpensesAmount = d.Totals.OtherExpensesAmount,
            RetentionRate = d.RetentionRate,
            ReturnsStock = d.ReturnsStock,
            WithoutTaxAmount = d.Totals.WithoutTaxAmount,
            VatAmount = d.Totals.VatAmount,
            TotalAmount = d.Totals.TotalAmount,
            Etag = d.Etag is null ? null : Convert.FromBase64String(d.Etag),
            Lines = new List<CommercialDocumentLineEntity>(d.Lines.Select((l, index) => new CommercialDocumentLineEntity
            {
                Id = l.Id,
                DocumentId = d.Id,
                LineNumber = index + 1,
                ProductId = l.ProductId,
                Reference = l.Reference,
                Designation = l.Designation,
                Quantity = l.Quantity,
                UnitId = l.UnitId,
                UnitPrice = l.UnitPrice,
                DiscountRate = l.DiscountRate,
                VatId = l.VatId,
                VatRate = l.VatRate,
                WithoutTaxAmount = l.WithoutTaxAmount,
                CostPrice = l.CostPrice,
                SourceDocumentId = l.SourceDocumentId
            })),
            CreatedAt = d.CreatedAt,
            UpdatedAt = d.UpdatedAt,
            CreatedBy = d.CreatedBy,
            UpdatedBy = d.UpdatedBy
        };
    }

    // ─── Stock ────────────────────────────────────────────────────────────────

    public static StockMovement ToDomain(this StockMovementEntity e) =>
        new(
            e.CompanyId,
            DateOnly.FromDateTime(e.Date),
            (StockMovementType)e.Type,
            e.ProductId,
            e.WarehouseId,
            e.Quantity,
            e.UnitCost,
            e.SourceDocumentId,
            e.Reason,
            e.CounterpartyWarehouseId,
            e.Reference,
            e.ReversesMovementId,
            e.Id,
            e.OccurredAtUtc);

    public static StockMovementEntity ToEntity(this StockMovement d) => new()
    {
        Id = d.Id,
        CompanyId = d.CompanyId,
        Date = d.Date.ToDateTime(TimeOnly.MinValue),
        Type = (int)d.Type,
        ProductId = d.ProductId,
        WarehouseId = d.WarehouseId,
        CounterpartyWarehouseId = d.CounterpartyWarehouseId,
        Quantity = d.Quantity,
        UnitCost = d.UnitCost,
        ValuationAmount = d.ValuationAmount,
        SourceDocumentId = d.SourceDocumentId,
        Reason = d.Reason,
        Reference = d.Reference,
        ReversesMovementId = d.ReversesMovementId,
        OccurredAtUtc = d.OccurredAtUtc
    };

    public static InventoryBalance ToDomain(this InventoryBalanceEntity e)
    {
        // The balance is constructed from its identity only. The stored on-hand quantity and
        // average cost are then applied through UpdateBalance, followed by the reserved quantity
        // through AdjustReservation, in that order.
        var balance = new InventoryBalance(e.Id, e.CompanyId, e.ProductId, e.WarehouseId);
        balance.UpdateBalance(e.OnHandQuantity, e.AverageCost);
        balance.AdjustReservation(e.ReservedQuantity);
        return balance;
    }

    /// <summary>
    /// Copies the on-hand quantity, reserved quantity and average cost back to their columns.
    /// </summary>
    public static InventoryBalanceEntity ToEntity(this InventoryBalance d) => new()
    {
        Id = d.Id,
        CompanyId = d.CompanyId,
        ProductId = d.ProductId,
        WarehouseId = d.WarehouseId,
        OnHandQuantity = d.OnHandQuantity,
        ReservedQuantity = d.ReservedQuantity,
        AverageCost = d.AverageCost
    };

    // ─── Payment (settlements) ───────────────────────────────────────────────

    public static Payment ToDomain(this PaymentEntity e) => Payment.Restore(
        e.Id,
        e.CompanyId,
        (PaymentType)e.Type,
        e.Number,
        DateOnly.FromDateTime(e.Date),
        e.ThirdId,
        e.ExerciceId,
        e.PaymentMethodId,
        e.Amount,
        e.IsAdvance,
        (PaymentStatus)e.Status,
        e.Reference,
        e.Notes,
        e.Allocations
            .OrderBy(a => a.AllocatedAtUtc)
            .Select(a => new PaymentAllocation(a.Id, a.PaymentId, a.DocumentId, a.Amount, a.AllocatedAtUtc)),
        e.CreatedAt,
        e.UpdatedAt ?? e.CreatedAt,
        e.BankName,
        e.AccountHolder,
        e.DueDate is null ? null : DateOnly.FromDateTime(e.DueDate.Value));

    public static PaymentEntity ToEntity(this Payment d) => new()
    {
        Id = d.Id,
        CompanyId = d.CompanyId,
        Type = (int)d.Type,
        Status = (int)d.Status,
        Number = d.Number,
        Date = d.Date.ToDateTime(TimeOnly.MinValue),
        ThirdId = d.ThirdId,
        ExerciceId = d.ExerciceId,
        PaymentMethodId = d.PaymentMethodId,
        Amount = d.Amount,
        AllocatedAmount = d.AllocatedAmount,
        CreatedAt = d.CreatedAt,
        UpdatedAt = d.UpdatedAt,
        IsAdvance = d.IsAdvance,
        Reference = d.Reference,
        Notes = d.Notes,
        BankName = d.BankName,
        AccountHolder = d.AccountHolder,
        DueDate = d.DueDate is null ? null : d.DueDate.Value.ToDateTime(TimeOnly.MinValue),
        Allocations = d.Allocations.Select(a => a.ToEntity()).ToList()
    };

    /// <summary>
    /// Each allocation row keeps its own Id and its PaymentId, so it stays linked to its payment.
    /// </summary>
    public static PaymentAllocationEntity ToEntity(this PaymentAllocation a) => new()
    {
        Id = a.Id,
        PaymentId = a.PaymentId,
        DocumentId = a.DocumentId,
        Amount = a.Amount,
        AllocatedAtUtc = a.AllocatedAtUtc
    };
}
