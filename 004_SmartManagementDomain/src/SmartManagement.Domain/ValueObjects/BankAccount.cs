namespace SmartManagement.Domain.ValueObjects;

/// <summary>
/// The bank details (RIB) of a company or a third.
/// </summary>
public sealed record BankAccount(
    string BankName,
    string? Agency,
    string AccountNumber,
    string? Iban,
    string? Swift,
    string? Domiciliation);
