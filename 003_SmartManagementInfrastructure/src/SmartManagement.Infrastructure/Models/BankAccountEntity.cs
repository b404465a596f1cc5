/*
 * Carries bank account details in a record whose init-only string members each default to an empty
 * string; instances compare by value.
 */
namespace SmartManagement.Infrastructure.Models;

public record BankAccountEntity
{
    public string BankName { get; init; } = string.Empty;
    public string Agency { get; init; } = string.Empty;
    public string AccountNumber { get; init; } = string.Empty;
    public string Iban { get; init; } = string.Empty;
    public string Swift { get; init; } = string.Empty;
    public string Domiciliation { get; init; } = string.Empty;
}
