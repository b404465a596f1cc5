/*
 * Header of a commercial document: company, integer type and status codes, number, date, third
 * party, exercise, optional links, discount and retention, stored totals, and audit stamps. Its
 * Lines, Taxes and Charges collections hold child rows whose DocumentId refers back to this Id.
 * Each collection, and SourceIds, starts empty.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class CommercialDocumentEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public int DocumentType { get; set; }
    public string Number { get; set; }
    public string? Reference { get; set; }
    public DateTime Date { get; set; }
    public int Status { get; set; }
    public Guid ThirdId { get; set; }
    public Guid ExerciceId { get; set; }
    /// <summary>
    /// SourceIds starts as an empty array, so readers need not check it for null.
    /// </summary>
    public Guid[] SourceIds { get; set; } = [];
    /// <summary>
    /// ParentId and the other Guid? links below may be null, unlike ThirdId and ExerciceId.
    /// </summary>
    public Guid? ParentId { get; set; }
    public Guid? CommercialId { get; set; }
    public Guid? ConditionId { get; set; }
    public Guid? ShippingModeId { get; set; }
    public Guid? ProjectId { get; set; }
    public string? Notes { get; set; }
    public decimal Discount { get; set; }
    public decimal RetentionRate { get; set; }
    public bool ReturnsStock { get; set; }
    /// <summary>
    /// These five amounts are stored values; nothing in this class computes them from the lines,
    /// taxes or charges.
    /// </summary>
    public decimal OthersTaxesAmount { get; set; }
    public decimal OtherExpensesAmount { get; set; }
    public decimal WithoutTaxAmount { get; set; }
    public decimal VatAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public byte[]? Etag { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// Starting the collections empty lets a new document take child rows without first creating a
    /// collection.
    /// </summary>
    public ICollection<CommercialDocumentLineEntity> Lines { get; set; } = [];
    public ICollection<CommercialDocumentTaxEntity> Taxes { get; set; } = [];
    public ICollection<CommercialDocumentChargeEntity> Charges { get; set; } = [];
}
