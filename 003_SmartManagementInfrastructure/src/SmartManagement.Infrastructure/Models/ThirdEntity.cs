/*
 * Row for a third party of a company. It holds an integer-coded type and category, optional
 * parent, family, legal status, bank, commercial and payment term ids, and registration and tax
 * identifiers. It also carries contact details, credit and discount terms, an active flag and
 * creation and update stamps.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class ThirdEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    /// <summary>
    /// Type and Category are stored as plain integers, not as enum columns.
    /// </summary>
    public int Type { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Category { get; set; }
    public Guid? ParentId { get; set; }
    public Guid? FamilyId { get; set; }
    public Guid? LegalStatusId { get; set; }
    public string? Ice { get; set; }
    public string? TaxIdentifier { get; set; }
    public string? TradeRegister { get; set; }
    public string? PatentNumber { get; set; }
    public string? CnssNumber { get; set; }
    public decimal? Capital { get; set; }
    public string? AccountingCode { get; set; }
    public Guid? BankId { get; set; }
    /// <summary>
    /// Bank account details and contacts are each kept as a JSON string in a single column, not as
    /// related rows.
    /// </summary>
    public string? BankAccountJson { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Fax { get; set; }
    public string? Email { get; set; }
    public string? WebSite { get; set; }
    public Guid? CommercialId { get; set; }
    public bool IsExempt { get; set; }
    public decimal? GuaranteedCredit { get; set; }
    public decimal? DiscountRate { get; set; }
    public Guid? PaymentTermId { get; set; }
    public string? Observation { get; set; }
    public string? ContactsJson { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// Starts as an empty collection, so addresses can be added to a new entity without a null
    /// check.
    /// </summary>
    public ICollection<AddressEntity> Addresses { get; set; } = [];
}
