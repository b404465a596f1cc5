/*
 * Assigns codes to customer and supplier parties and normalises their bank account numbers; the
 * record holds one parsed import row. ReserveCodeAsync delegates to ReserveCodesAsync with a count
 * of one. ReserveCodesAsync maps the party kind to a numbering type and prefix, loads the matching
 * numbering policy or creates one, and draws codes in memory. It then saves the policy once. Kinds
 * other than Customer and Supplier throw a DomainException from Numbering.
 */
namespace SmartManagement.Application.Commands;

using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

/// <summary>One parsed row of a tiers import file.</summary>
public sealed record ThirdImportLine(
    int RowNumber,
    string? Number,
    string Name,
    string? LegalStatus = null,
    string? Family = null,
    string? Phone = null,
    string? Fax = null,
    string? Email = null,
    string? Ice = null,
    string? TaxIdentifier = null,
    string? AddressLine1 = null,
    string? AddressLine2 = null,
    string? ZipCode = null,
    string? City = null,
    string? Country = null,
    string? Parent = null,
    string? Commercial = null,
    string? TradeRegister = null,
    string? PatentNumber = null,
    string? Mobile = null,
    decimal? GuaranteedCredit = null,
    string? Rib = null,
    string? PaymentTerm = null,
    string? CnssNumber = null);

internal static class ThirdSupport
{
    /// <summary>The numbering policy backing each master-data party kind.</summary>
    public static (NumberingType Type, string Prefix) Numbering(ThirdType type) => type switch
    {
        ThirdType.Customer => (NumberingType.Customer, "CLI"),
        ThirdType.Supplier => (NumberingType.Supplier, "FRS"),
        _ => throw new DomainException($"Third type '{type}' cannot be numbered."),
    };

    /// <summary>The bank account with its account number compacted.</summary>
    public static BankAccount? CompactRib(BankAccount? account)
        => account is null ? null : account with { AccountNumber = MoroccanIdentifiers.Compact(account.AccountNumber) ?? string.Empty };

    /// <summary>Next code for the party kind, advancing the numbering policy counter.</summary>
    public static async Task<string> ReserveCodeAsync(INumberingPolicyRepository policies, Guid companyId, ThirdType type, CancellationToken cancellationToken)
        => (await ReserveCodesAsync(policies, companyId, type, 1, cancellationToken))[0];

    /// <summary>Consecutive codes for the batch: the counter is read once and advanced in memory.</summary>
    public static async Task<IReadOnlyList<string>> ReserveCodesAsync(INumberingPolicyRepository policies, Guid companyId, ThirdType type, int count, CancellationToken cancellationToken)
    {
        // A count of zero or less returns before Numbering or the repository is touched, so no
        // policy is read or saved and an unnumbered kind does not throw.
        if (count < 1)
        {
            return Array.Empty<string>();
        }

        var (mode, prefix) = Numbering(type);
        // When no policy is stored for the numbering type, a new one is built for the company with
        // the kind's prefix, and the save below persists it.
        var policy = await policies.GetByDocumentTypeAsync(mode, cancellationToken)
            ?? new NumberingPolicy(companyId, mode, prefix);
        var codes = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            // NextNumber is read before Advance, so a count of 3 yields three consecutive codes
            // and moves the counter three steps.
            codes.Add(policy.NextNumber());
            policy.Advance();
        }

        // The counter is written once for the whole batch; if this save throws, no codes are
        // returned.
        await policies.SaveAsync(policy, cancellationToken);
        return codes;
    }
}
