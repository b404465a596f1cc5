// Stand-in for Mitenia.Sdk.Licensing.LicenseActivator (maker's licensing client, not available).
// It keeps the e-mail and key in a local file and has them checked by LicenseServer, which always refuses.
namespace Mitenia.Sdk.Licensing;

/// <summary>Vérifie, active et retire la licence du poste.</summary>
public sealed class LicenseActivator
{
    private readonly string _storeFile;

    /// <param name="storeFile">Fichier où la licence du poste est enregistrée (courriel puis clé, une ligne chacun).</param>
    public LicenseActivator(string storeFile)
    {
        _storeFile = storeFile;
    }

    /// <summary>Dernier état rendu par le serveur ; lu par <see cref="LicenseManager"/>.</summary>
    internal LicenseContext Context { get; private set; } = new(false, "Aucune licence active.");

    /// <summary>Fait vérifier par le serveur la licence enregistrée sur le poste.</summary>
    public async Task<StoredLicenseCheck> CheckStoredAsync()
    {
        if (!File.Exists(_storeFile))
        {
            return new StoredLicenseCheck(StoredLicenseOutcome.NotFound, Context);
        }

        try
        {
            var lines = await File.ReadAllLinesAsync(_storeFile);
            Context = await LicenseServer.ActivateAsync(lines[0], lines[1]);
            var outcome = Context.IsActive ? StoredLicenseOutcome.ValidRefreshed : StoredLicenseOutcome.InvalidOrRevoked;
            return new StoredLicenseCheck(outcome, Context, null, lines[0], lines[1]);
        }
        catch (Exception ex)
        {
            return new StoredLicenseCheck(StoredLicenseOutcome.Error, Context, ex);
        }
    }

    /// <summary>Fait valider le courriel et la clé par le serveur ; la licence accordée est enregistrée sur le poste.</summary>
    public async Task<LicenseContext> ActivateAsync(string email, string activationKey)
    {
        Context = await LicenseServer.ActivateAsync(email, activationKey);
        if (Context.IsActive)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_storeFile))!);
            await File.WriteAllLinesAsync(_storeFile, [email, activationKey]);
        }

        return Context;
    }

    /// <summary>Retire la licence enregistrée sur le poste.</summary>
    public void Deactivate()
    {
        File.Delete(_storeFile);
        Context = new LicenseContext(false, "Aucune licence active.");
    }
}
