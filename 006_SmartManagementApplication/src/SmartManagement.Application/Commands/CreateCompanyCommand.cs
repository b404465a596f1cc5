using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

/// <summary>Semi-open creation of the administered company (step 1 of the onboarding).</summary>
public sealed record CreateCompanyCommand(
    string Name,
    Guid? LegalStatusId,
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
    Address? Address);
