/*
 * Pairs a product DTO with a price for product selection, with text search over its identifiers
 * and a rank for exact scanned codes. Stock values appear only for products with stock management;
 * other products show "—" or null.
 */
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Models;

public sealed class DocumentProductItem
{
    public DocumentProductItem(DocumentProductDto product, decimal price)
    {
        Product = product;
        Price = price;
    }

    public DocumentProductDto Product { get; }
    public Guid Id => Product.Id;
    public string Code => Product.Code;
    public string Reference => Product.Reference;
    public string Designation => Product.Designation;
    public string BarCode => Product.BarCode;
    public decimal Price { get; }
    public decimal? Stock => Product.HasStockManagement ? Product.Stock : null;
    public string StockLabel => Product.HasStockManagement ? Product.Stock.ToString("0.##") : "—";
    /// <summary>
    /// A stock-managed product with 0 or negative stock is out of stock. A product without stock
    /// management never is.
    /// </summary>
    public bool IsOutOfStock => Product.HasStockManagement && Product.Stock <= 0m;

    public bool Matches(string search)
    {
        bool Contains(string? value) => value?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false;
        return Contains(Code) || Contains(Designation) || Contains(Reference) || Contains(BarCode);
    }

    /// <summary>
    /// Returns 0 for a bar code match, 1 for a code or reference match, and -1 for no match. All
    /// comparisons are ordinal and case-insensitive, so a bar code match outranks the other two.
    /// </summary>
    public int ScanRank(string code)
    {
        if (string.Equals(BarCode, code, StringComparison.OrdinalIgnoreCase)) return 0;
        if (string.Equals(Code, code, StringComparison.OrdinalIgnoreCase) || string.Equals(Reference, code, StringComparison.OrdinalIgnoreCase)) return 1;
        return -1;
    }
}
