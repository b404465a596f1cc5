using System.Text.RegularExpressions;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.ValueObjects;

/// <summary>Moroccan company identifiers.</summary>
public static partial class MoroccanIdentifiers
{
    public const int IceLength = 15;
    public const int RibLength = 24;

    /// <summary>Compacts an optional input: whitespace removed, or null for blank input.</summary>
    public static string? Compact(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : new string([.. value.Where(c => !char.IsWhiteSpace(c))]);

    /// <summary>True when <paramref name="ice"/> carries a valid ICE: {IceLength} digits.</summary>
    public static bool IsValidIce(string? ice)
    {
        var value = Compact(ice);
        return value is { Length: IceLength } && value.All(char.IsAsciiDigit);
    }

    /// <summary>True when <paramref name="rib"/> carries a valid RIB: {RibLength} digits.</summary>
    public static bool IsValidRib(string? rib)
    {
        var value = Compact(rib);
        return value is { Length: RibLength } && value.All(char.IsAsciiDigit);
    }

    /// <summary>True when <paramref name="email"/> has an e-mail shape.</summary>
    public static bool IsValidEmail(string? email) =>
        email is not null && EmailPattern().IsMatch(email.Trim());

    /// <summary>Returns the validation issues, each addressable to one of the
    /// three inputs.</summary>
    public static IReadOnlyList<string> Check(string? ice, string? rib, string? email)
    {
        var issues = new List<string>();
        var compactIce = Compact(ice);
        if (compactIce is not null && !IsValidIce(compactIce))
            issues.Add($"L'ICE « {ice!.Trim()} » doit compter {IceLength} chiffres.");
        var compactRib = Compact(rib);
        if (compactRib is not null && !IsValidRib(compactRib))
            issues.Add($"Le RIB « {rib!.Trim()} » doit compter {RibLength} chiffres (il en compte {compactRib.Count(char.IsAsciiDigit)}).");
        if (!string.IsNullOrWhiteSpace(email) && !IsValidEmail(email))
            issues.Add($"L'adresse e-mail « {email!.Trim()} » n'est pas valide.");
        return issues;
    }

    /// <summary>The format guardrail of the company settings.</summary>
    public static void Ensure(string? ice, string? rib, string? email)
    {
        var issues = Check(ice, rib, email);
        if (issues.Count > 0)
            throw new DomainException(string.Join(" ", issues));
    }

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$")]
    private static partial Regex EmailPattern();
}
