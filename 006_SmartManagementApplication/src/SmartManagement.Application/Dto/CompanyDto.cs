/*
 * Defines an immutable record carrying a company's identity, legal status, registration numbers,
 * capital, bank account, contact details, logo path, active flag and address, built from a domain
 * Company by a single factory method.
 */
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Dto;

public sealed record CompanyDto(
    Guid Id,
    string Name,
    string Code,
    ReferenceData? LegalStatus,
    string? IceNumber,
    string? RcNumber,
    string? IfNumber,
    string? TpNumber,
    string? CnssNumber,
    decimal? Capital,
    BankAccount? BankAccount,
    string? Mobile,
    string? Phone,
    string? Fax,
    string? Email,
    string? LogoPath,
    bool IsActive,
    Address? Address)
{
    /// <summary>
    /// Passes each Company property to the constructor by position, so reordering record parameters
    /// needs the same change here; adjacent string? parameters would let a misordered argument
    /// compile and silently swap values.
    /// </summary>
    public static CompanyDto FromEntity(Company company) => new(
        company.Id,
        company.Name,
        company.Code,
        company.LegalStatus,
        company.IceNumber,
        company.RcNumber,
        company.IfNumber,
        company.TpNumber,
        company.CnssNumber,
        company.Capital,
        company.BankAccount,
        company.Mobile,
        company.Phone,
        company.Fax,
        company.Email,
        company.LogoPath,
        company.IsActive,
        company.Address);
}
