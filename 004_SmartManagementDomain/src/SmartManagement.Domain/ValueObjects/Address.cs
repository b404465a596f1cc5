using SmartManagement.Domain.Enums;

namespace SmartManagement.Domain.ValueObjects;

/// <summary>
/// A postal address of a company or a third (head office, billing, shipping…).
/// </summary>
public sealed record Address(
    Guid Id,
    string Label,
    string Line1,
    string? Line2,
    string City,
    string? ZipCode,
    string Country,
    AddressType Type);
