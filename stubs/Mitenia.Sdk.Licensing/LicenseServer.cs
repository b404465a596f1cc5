// Stand-in for the maker's licence server, which cannot be reached: it refuses every activation,
// whatever the e-mail, key, setting or date. No licence ever becomes active through it.
namespace Mitenia.Sdk.Licensing;

internal static class LicenseServer
{
    public static Task<LicenseContext> ActivateAsync(string email, string activationKey) =>
        Task.FromResult(new LicenseContext(false,
            "Le serveur de licence a refusé cette adresse de courriel et cette clé d'activation."));
}
