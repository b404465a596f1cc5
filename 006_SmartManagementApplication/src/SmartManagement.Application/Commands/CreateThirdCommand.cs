using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

/// <summary>Paramètres nécessaires à la création d'un tiers.</summary>
public sealed record CreateThirdCommand(
    ThirdType Type,
    string Name,
    ThirdCategory Category,
    Guid? ParentId,
    Guid? FamilyId,
    Guid? LegalStatusId,
    string? Ice,
    string? TaxIdentifier,
    string? TradeRegister,
    string? PatentNumber,
    string? CnssNumber,
    decimal? Capital,
    Guid? BankId,
    BankAccount? BankAccount,
    string? Phone,
    string? Mobile,
    string? Fax,
    string? Email,
    string? WebSite,
    Guid? CommercialId,
    bool IsExempt,
    decimal? GuaranteedCredit,
    string? Observation,
    IReadOnlyList<Address> Addresses,
    decimal? DiscountRate = null,
    Guid? PaymentTermId = null,
    string? Code = null);
