using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace SmartManagement.Client.Wpf.Services.Mail;

/// <summary>
/// Lit et écrit les paramètres de messagerie dans le profil du poste ; le mot de passe est protégé
/// par DPAPI (utilisateur Windows) et ne quitte jamais le poste : sur les autres postes, il faut le ressaisir.
/// </summary>
internal static class MailSettingsStore
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SmartManagement", "messagerie.json");

    /// <summary>Phrase de chiffrement : évite de lire en clair le mot de passe d'un autre logiciel du même profil.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SmartManagement.Mail");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Paramètres enregistrés et mot de passe, ou (null, null) si rien n'est encore paramétré ou si le fichier est illisible.</summary>
    public static (MailSettings? Settings, string? Password) Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return (null, null);
            var stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(FilePath));
            if (stored is null || string.IsNullOrWhiteSpace(stored.Host))
                return (null, null);
            var password = stored.ProtectedPassword is { Length: > 0 } protectedPassword
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), Entropy, DataProtectionScope.CurrentUser))
                : null;
            return (new MailSettings(stored.Host, stored.Port, stored.Security, stored.UserName, stored.SenderAddress, stored.SenderName), password);
        }
        catch (Exception ex) when (ex is IOException or JsonException or CryptographicException or FormatException)
        {
            Log.Warning(ex, "Paramètres de messagerie illisibles : {Path}", FilePath);
            return (null, null);
        }
    }

    /// <param name="password">Mot de passe à enregistrer ; une chaîne vide l'efface.</param>
    public static void Save(MailSettings settings, string? password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var protectedPassword = string.IsNullOrEmpty(password)
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser));
        var stored = new StoredSettings(settings.Host, settings.Port, settings.Security, settings.UserName, settings.SenderAddress, settings.SenderName, protectedPassword);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(stored, Json));
    }

    private sealed record StoredSettings(
        string Host,
        int Port,
        MailSecurity Security,
        string? UserName,
        string SenderAddress,
        string? SenderName,
        string? ProtectedPassword);
}
