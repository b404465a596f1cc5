/*
 * Flattens a Product entity into a ProductDto, copying its fields one to one. The nested Prices
 * value is the exception: its buying, logistics, pre-tax and final prices and its margin become
 * separate DTO fields.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Mapping;

public static class ProductMapping
{
    /// <summary>
    /// Arguments are positional, so their order must match the ProductDto constructor; swapping two
    /// values of the same type would still compile.
    /// </summary>
    public static ProductDto ToDto(this Product product)
        => new(product.Id, product.CompanyId, product.Code, product.Reference, product.Designation,
            product.Description, product.BarCode, product.ImagePath, product.Status, product.Category,
            product.CustomerId, product.FamilyId, product.UnitId, product.PackagingId, product.PriceType,
            product.VatId, product.Prices.BuyingPrice, product.Prices.LogisticsPrice,
            product.Prices.WithoutTaxPrice, product.Prices.Price, product.Prices.Margin, product.Cmup,
            product.HasStockManagement, product.Stock, product.MinimumStock, product.MaximumStock,
            product.Specifications, product.Warranty, product.Observation, product.Etag, product.CreatedAt,
            product.CreatedBy, product.PriceTiers, product.PackagingQuantity,
            product.PurchaseAccount, product.SalesAccount);
}
