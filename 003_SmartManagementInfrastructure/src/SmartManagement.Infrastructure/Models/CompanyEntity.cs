/*
 * Persisted company record with its name and code, registration identifiers, capital, bank and
 * contact details, an optional legal status drawn from reference data, an optional address, an
 * active flag and creation and update stamps.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class CompanyEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// LegalStatusId is the foreign key behind the LegalStatus navigation, and both are null when
    /// no status is set; AddressId and Address pair the same way.
    /// </summary>
    public Guid? LegalStatusId { get; set; }
    public ReferenceDataEntity? LegalStatus { get; set; }
    public string? IceNumber { get; set; }
    public string? RcNumber { get; set; }
    public string? IfNumber { get; set; }
    public string? TpNumber { get; set; }
    public string? CnssNumber { get; set; }
    public decimal? Capital { get; set; }
    public string? BankAccount { get; set; }
    public string? Mobile { get; set; }
    public string? Phone { get; set; }
    public string? Fax { get; set; }
    public string? Email { get; set; }
    public string? LogoPath { get; set; }
    public bool IsActive { get; set; }
    public Guid? AddressId { get; set; }
    public AddressEntity? Address { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
}
