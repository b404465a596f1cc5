/*
 * Plain address record: required text fields default to empty strings, the second line and zip
 * code are optional, and Type is an integer.
 */
namespace SmartManagement.Infrastructure.Models;

public class AddressEntity
{
    public Guid Id { get; set; }

    public string Label { get; set; } = string.Empty;

    public string Line1 { get; set; } = string.Empty;

    public string? Line2 { get; set; }

    public string City { get; set; } = string.Empty;

    public string? ZipCode { get; set; }

    public string Country { get; set; } = string.Empty;

    public int Type { get; set; }
}
