using System;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Adresse éditée, avec son type (ADR-042). Ce type n’est plus porté par le DTO du
/// tiers : il est posé sur chaque adresse pour ne pas perdre la livraison ni le
/// fabricant.
/// </summary>
public sealed class ThirdAddress
{
    /// <summary>
    /// Each new address gets a fresh Id when it is constructed. An object initializer or the setter
    /// can replace it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public AddressType Type { get; set; } = AddressType.Billing;
    public string Line1 { get; set; } = string.Empty;
    public string Line2 { get; set; } = string.Empty;
    public string ZipCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;

    /// <summary>
    /// Whitespace-only fields count as empty. Type and Id are ignored, so an address with only a
    /// type set still counts as empty.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Line1) && string.IsNullOrWhiteSpace(Line2) &&
        string.IsNullOrWhiteSpace(ZipCode) && string.IsNullOrWhiteSpace(City) &&
        string.IsNullOrWhiteSpace(Country);
}
