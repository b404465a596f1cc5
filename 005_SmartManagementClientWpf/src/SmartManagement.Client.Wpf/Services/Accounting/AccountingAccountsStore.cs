/*
 * Keeps the export accounts of each company in its own JSON file under the roaming application
 * data folder. Load returns AccountingAccounts.Default when there is no company id, no file, a
 * null JSON result, or a read or parse failure. Save does nothing without an id.
 */
using System.IO;
using System.Text.Json;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Accounting;

/// <summary>Comptes comptables de l'export paramétrés par dossier : fichier local
/// propre au dossier, comme la charte des comptes qu'ils complètent.</summary>
internal static class AccountingAccountsStore
{
    private static string PathFor(Guid companyId) => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SmartManagement", $"comptabilite-{companyId:N}.json");

    public static AccountingAccounts Load(Guid? companyId)
    {
        // A null id and a missing file both give the defaults before any read is attempted.
        if (companyId is not { } id || !File.Exists(PathFor(id))) return AccountingAccounts.Default;
        try
        {
            return JsonSerializer.Deserialize<AccountingAccounts>(File.ReadAllText(PathFor(id)))
                ?? AccountingAccounts.Default;
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            // Fichier illisible : valeurs par défaut plutôt que bloquer l'export.
            Serilog.Log.Warning(exception, "Comptes de l'export comptable illisibles, valeurs par défaut utilisées");
            return AccountingAccounts.Default;
        }
    }

    public static void Save(Guid? companyId, AccountingAccounts accounts)
    {
        if (companyId is not { } id) return;
        // The SmartManagement folder may not exist on first save; CreateDirectory does nothing if
        // it already exists.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathFor(id))!);
        File.WriteAllText(PathFor(id), JsonSerializer.Serialize(accounts, Json));
    }

    /// <summary>
    /// Only indentation is set, so the property names Save writes match the default options Load
    /// reads with.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
