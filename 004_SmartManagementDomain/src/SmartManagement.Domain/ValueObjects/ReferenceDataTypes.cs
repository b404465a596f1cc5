namespace SmartManagement.Domain.ValueObjects;

/// <summary>
/// The catalogue of reference tables — picklists of named codes that other data points to,
/// instead of carrying a free-text value.
/// </summary>
public static class ReferenceDataTypes
{
    public const string LegalStatus = "LegalStatus";
    public const string ThirdFamily = "ThirdFamily";
    public const string Bank = "Bank";
    public const string ProductFamily = "ProductFamily";
    public const string Vat = "Vat";
    public const string Unit = "Unit";
    public const string Packaging = "Packaging";
    public const string ShippingMode = "ShippingMode";
    public const string OtherTax = "OtherTax";
    public const string OtherCharge = "OtherCharge";
    public const string Project = "Project";

    /// <summary>Every known reference table key.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        LegalStatus, ThirdFamily, Bank, ProductFamily, Unit, Packaging, ShippingMode, Project,
        Vat, OtherTax, OtherCharge,
    ];

    /// <summary>Whether <paramref name="type"/> is one of the known reference tables.</summary>
    public static bool IsKnown(string type) => All.Contains(type);

    /// <summary>
    /// The numeric value an entry of <paramref name="type"/> must carry — VAT and other taxes
    /// are rates, other charges may be.
    /// </summary>
    public static RateUsage RateUsageOf(string type) => type switch
    {
        Vat or OtherTax => RateUsage.Required,
        OtherCharge => RateUsage.Optional,
        _ => RateUsage.None,
    };
}
