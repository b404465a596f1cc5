/*
 * Defines a product with identity, classification, accounting, pricing, stock, physical and audit
 * fields, plus two child entity types. ProductWarehouseEntity links a product to a warehouse by
 * the two ids alone, with no Id. ProductPriceTierEntity gives a tax-exclusive price for a minimum
 * quantity, optionally for one customer family. The product's PriceTiers and Warehouses
 * collections start empty, so children can be added to a new product straight away.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class ProductEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public string Code { get; set; }
    public string? Reference { get; set; }
    public string Designation { get; set; }
    public string? Description { get; set; }
    public string? BarCode { get; set; }
    public string? ImagePath { get; set; }
    /// <summary>
    /// Status, Category and PriceType are stored as integer codes, not enums.
    /// </summary>
    public int Status { get; set; }
    public int Category { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? FamilyId { get; set; }
    public Guid? UnitId { get; set; }
    public Guid? PackagingId { get; set; }
    public decimal? PackagingQuantity { get; set; }
    public string? PurchaseAccount { get; set; }
    public string? SalesAccount { get; set; }
    public int PriceType { get; set; }
    public Guid? VatId { get; set; }
    /// <summary>
    /// Buying, logistics, tax-exclusive and final prices are stored separately; no member here
    /// derives one from another, and Margin may be null.
    /// </summary>
    public decimal BuyingPrice { get; set; }
    public decimal LogisticsPrice { get; set; }
    public decimal WithoutTaxPrice { get; set; }
    public decimal Price { get; set; }
    public decimal? Margin { get; set; }
    public decimal Cmup { get; set; }
    /// <summary>
    /// Stock is one stored figure on the product, distinct from the per-warehouse quantities held
    /// in InventoryBalanceEntity.
    /// </summary>
    public bool HasStockManagement { get; set; }
    public decimal Stock { get; set; }
    public decimal? MinimumStock { get; set; }
    public decimal? MaximumStock { get; set; }
    public Guid? DefaultWarehouseId { get; set; }
    /// <summary>
    /// All physical measures below are nullable, so a product may leave any of them unset.
    /// </summary>
    public decimal? NetWeight { get; set; }
    public decimal? GrossWeight { get; set; }
    public decimal? Length { get; set; }
    public decimal? Width { get; set; }
    public decimal? Height { get; set; }
    public decimal? Volume { get; set; }
    public decimal? Power { get; set; }
    public decimal? Debit { get; set; }
    public decimal? Temperature { get; set; }
    public decimal? Speed { get; set; }
    public string? Warranty { get; set; }
    public string? Observation { get; set; }
    /// <summary>
    /// Etag and the creation and update stamps follow the same shape as on
    /// CommercialDocumentEntity.
    /// </summary>
    public byte[]? Etag { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }

    public ICollection<ProductPriceTierEntity> PriceTiers { get; set; } = [];
    public ICollection<ProductWarehouseEntity> Warehouses { get; set; } = [];
}

public sealed class ProductWarehouseEntity
{
    public Guid ProductId { get; set; }
    public Guid WarehouseId { get; set; }
}

public sealed class ProductPriceTierEntity
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    /// <summary>
    /// A null CustomerFamilyId leaves the tier unbound to any customer family.
    /// </summary>
    public Guid? CustomerFamilyId { get; set; }
    public decimal MinimumQuantity { get; set; }
    public decimal WithoutTaxPrice { get; set; }
}
