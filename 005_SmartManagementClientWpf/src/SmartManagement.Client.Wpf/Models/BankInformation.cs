/*
 * Holds bank details as six text properties, each starting as an empty string so a fresh instance
 * never exposes null.
 */
namespace SmartManagement.Client.Wpf.Models;

public sealed class BankInformation
{
    public string BankName { get; set; } = string.Empty;
    public string Branch { get; set; } = string.Empty;
    public string AccountNumber { get; set; } = string.Empty;
    public string Rib { get; set; } = string.Empty;
    public string Iban { get; set; } = string.Empty;
    public string SwiftCode { get; set; } = string.Empty;
}
