// Stand-in for Mitenia.Sdk.Licensing.LicenseManager (maker's licensing client, not available).
namespace Mitenia.Sdk.Licensing;

/// <summary>Dit quels modules la licence active du poste accorde.</summary>
public sealed class LicenseManager
{
    private readonly LicenseActivator _activator;

    public LicenseManager(LicenseActivator activator)
    {
        _activator = activator;
    }

    /// <summary>Vrai si la licence est active et accorde <paramref name="moduleCode"/> ; faux sans licence active.</summary>
    public bool HasFeature(string moduleCode) =>
        _activator.Context.IsActive && _activator.Context.Features.Contains(moduleCode);
}
