/*
 * One charge row of a commercial document, linked by DocumentId and ordered by LineNumber, with
 * label, amount and VAT.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class CommercialDocumentChargeEntity
{
    public Guid Id { get; set; }
    public Guid DocumentId { get; set; }
    public int LineNumber { get; set; }
    public Guid ChargeTypeId { get; set; }
    public string Label { get; set; }
    /// <summary>
    /// Rate is nullable while Amount is not.
    /// </summary>
    public decimal? Rate { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// VatId is optional, but VatRate is always stored.
    /// </summary>
    public Guid? VatId { get; set; }
    public decimal VatRate { get; set; }
}
