/*
 * One product line of a commercial document, linked by DocumentId and numbered by LineNumber, with
 * quantity, unit price, discount, VAT and cost price.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class CommercialDocumentLineEntity
{
    public Guid Id { get; set; }
    public Guid DocumentId { get; set; }
    /// <summary>
    /// SourceDocumentId is optional and separate from DocumentId, the owning document.
    /// </summary>
    public Guid? SourceDocumentId { get; set; }
    public int LineNumber { get; set; }
    public Guid ProductId { get; set; }
    public string? Reference { get; set; }
    public string Designation { get; set; }
    public decimal Quantity { get; set; }
    public Guid? UnitId { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountRate { get; set; }
    public Guid? VatId { get; set; }
    public decimal VatRate { get; set; }
    /// <summary>
    /// WithoutTaxAmount is stored, not derived here from quantity, price and discount.
    /// </summary>
    public decimal WithoutTaxAmount { get; set; }
    public decimal CostPrice { get; set; }
}
