// Stand-in for Mitenia.Sdk.Licensing.LicenseContext (maker's licensing client, not available).
namespace Mitenia.Sdk.Licensing;

/// <summary>État de la licence tel que le serveur l'a rendu, avec les modules qu'elle accorde.</summary>
public sealed record LicenseContext(bool IsActive, string Message)
{
    public IReadOnlyCollection<string> Features { get; init; } = [];
}
