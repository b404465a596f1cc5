using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using Mitenia.Sdk.Licensing;

namespace SmartManagement.Client.Wpf.Services;

/// <summary>
/// The current user's standing against a session, in the three dimensions the
/// client checks — account, role and licence — answered here once instead of
/// being reached through the session object and recombined at every call site.
/// </summary>
public sealed class ClientAccess
{
    private readonly SecuritySession _session;
    private readonly ICompanyScopeProvider _companyScope;
    private readonly LicenseManager _license;

    public ClientAccess(SecuritySession session, ICompanyScopeProvider companyScope, LicenseManager license)
    {
        _session = session;
        _companyScope = companyScope;
        _license = license;
    }

    /// <summary>The account behind the session, or <see langword="null"/> before sign-in.</summary>
    public AccountDto? Account => _session.Account;

    /// <summary>Administrators hold every grant by implication.</summary>
    public bool IsAdmin => Account?.IsAdmin ?? false;

    /// <summary>
    /// Account and role together, checked against the current company.
    /// </summary>
    public bool Can(SecurityModule module, AccessRight right) =>
        Account?.Can(_companyScope.CurrentCompanyId, module, right) ?? false;

    /// <summary>
    /// Whether the licence commands <paramref name="module"/>.
    /// </summary>
    public bool IsLicensed(string module) => _license.HasFeature(module);
}
