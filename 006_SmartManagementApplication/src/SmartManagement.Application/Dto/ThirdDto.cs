using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Dto;

/// <summary>
/// Data Transfer Object for Third import results.
/// </summary>
public sealed record ThirdDto(
    Guid Id,
    Guid CompanyId,
    ThirdType Type,
    string Code,
    string Name,
    ThirdCategory Category,
    Guid? ParentId,
    Guid? FamilyId,
    Guid? LegalStatusId,
    string Ice,
    string TaxIdentifier,
    string TradeRegister,
    string PatentNumber,
    string CnssNumber,
    decimal? Capital,
    Guid? BankId,
    BankAccount BankAccount,
    string Phone,
    string Mobile,
    string Fax,
    string Email,
    string WebSite,
    Guid? CommercialId,
    bool IsExempt,
    decimal? GuaranteedCredit,
    string Observation,
    bool IsActive,
    IReadOnlyList<Address> Addresses,
    decimal? DiscountRate = null,
    Guid? PaymentTermId = null);
