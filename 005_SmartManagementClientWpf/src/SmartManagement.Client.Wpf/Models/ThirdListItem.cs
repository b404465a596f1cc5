using System;
using System.Linq;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Tiers dans la liste de gauche : le domaine du tiers, le nom de son parent et sa ville,
/// calculés une fois au chargement. Cadre CDC (ADR-009) — référencé uniquement depuis les
/// ViewModels du dossier Clients.
/// </summary>
public sealed class ThirdListItem
{
    /// <summary>
    /// City takes the first non-blank city, trying billing addresses first, then head office, then
    /// the rest. OrderBy is stable, so ties keep their list order. City is null when no address has
    /// a city.
    /// </summary>
    public ThirdListItem(ThirdDto third, string? parentName)
    {
        this.Third = third;
        this.ParentName = parentName;
        // Splits on spaces only. "alpha beta gamma" gives "AB", a one-word name gives one letter,
        // and a blank name gives "?".
        string[] Mots = third.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        this.Initials = Mots.Length == 0
            ? "?"
            : string.Concat(Mots.Take(2).Select(w => char.ToUpperInvariant(w[0])));

        // L’adresse de facturation prime sur la principale, puis viennent les autres.
        this.City = third.Addresses
            .OrderBy(a => a.Type switch
            {
                SmartManagement.Domain.Enums.AddressType.Billing => 0,
                SmartManagement.Domain.Enums.AddressType.HeadOffice => 1,
                _ => 2,
            })
            .Select(a => a.City)
            .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));
    }

    public ThirdDto Third { get; }
    public Guid Id => this.Third.Id;
    public string Code => this.Third.Code;
    public string Name => this.Third.Name;
    public string Initials { get; }

    public bool IsSub => this.Third.Category == SmartManagement.Domain.Enums.ThirdCategory.Sub;
    public string? ParentName { get; }
    public string? City { get; }
    /// <summary>
    /// Falls back to the mobile number when the main phone is blank.
    /// </summary>
    public string? Phone => string.IsNullOrWhiteSpace(this.Third.Phone) ? this.Third.Mobile : this.Third.Phone;
    public string? Email => this.Third.Email;
    public string? Ice => this.Third.Ice;
    public bool IsActive => this.Third.IsActive;

    /// <summary>Filtre client-side de la barre de recherche, ancien comportement conservé.</summary>
    public bool Matches(string search) =>
        Contains(this.Code, search) || Contains(this.Name, search) || Contains(this.ParentName, search) ||
        Contains(this.City, search) || Contains(this.Third.Phone, search) ||
        Contains(this.Third.Mobile, search) || Contains(this.Email, search) ||
        Contains(this.Ice, search);

    /// <summary>
    /// A null field never matches. Phone and mobile are both searched, even though Phone shows only
    /// one of them.
    /// </summary>
    private static bool Contains(string? value, string search) =>
        value?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false;
}
