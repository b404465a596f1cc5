/*
 * One tax row of a commercial document, numbered by LineNumber, with tax type, label, rate and
 * amount; ProductId is optional.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class CommercialDocumentTaxEntity
{
    public Guid Id { get; set; }
    public Guid DocumentId { get; set; }
    public int LineNumber { get; set; }
    public Guid TaxTypeId { get; set; }
    public string Label { get; set; }
    public Guid? ProductId { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
}
