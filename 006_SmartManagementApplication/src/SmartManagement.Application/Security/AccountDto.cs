/*
 * Carries an account's identity, status flags and per-company module rights, and answers access
 * checks against them.
 */
namespace SmartManagement.Application.Security;

public sealed record AccountDto(
    Guid Id,
    string UserName,
    bool IsAdmin,
    bool IsSalesperson,
    bool IsActive,
    IReadOnlyList<CompanyAccess> Companies,
    string? FullName = null,
    string? Email = null,
    string? Phone = null)
{
    public string DisplayName => string.IsNullOrWhiteSpace(FullName) ? UserName : FullName!;

    public bool CanAccess(Guid companyId) => IsActive && (IsAdmin || Companies.Any(c => c.CompanyId == companyId));

    /// <summary>
    /// Every flag in right must be held by a single module entry, so asking for Read on an entry
    /// holding Read and Modify passes.
    /// </summary>
    public bool Can(Guid companyId, SecurityModule module, AccessRight right)
        => IsActive && (IsAdmin || Companies.Any(c => c.CompanyId == companyId && c.Modules.Any(m => m.Module == module && (m.Rights & right) == right)));
}
