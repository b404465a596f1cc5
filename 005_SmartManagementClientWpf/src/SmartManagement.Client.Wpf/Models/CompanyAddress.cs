/*
 * Holds an address as five text fields that start empty. IsEmpty is true only when every field is
 * null, empty or whitespace, so a City of "  " alone still counts as empty.
 */
namespace SmartManagement.Client.Wpf.Models;

public sealed class CompanyAddress
{
    public string Line1 { get; set; } = string.Empty;
    public string Line2 { get; set; } = string.Empty;
    public string ZipCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;

    public bool IsEmpty => string.IsNullOrWhiteSpace(Line1)
        && string.IsNullOrWhiteSpace(Line2)
        && string.IsNullOrWhiteSpace(ZipCode)
        && string.IsNullOrWhiteSpace(City)
        && string.IsNullOrWhiteSpace(Country);
}
