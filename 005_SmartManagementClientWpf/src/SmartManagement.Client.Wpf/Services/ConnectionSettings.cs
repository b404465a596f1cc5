using System.Data.Common;
using System.IO;
using Microsoft.Win32;

namespace SmartManagement.Client.Wpf.Services;

/// <summary>
/// The connection target, kept in the current user's registry hive.
/// </summary>
public sealed record ConnectionSettings(ClientMode Mode, string ApiBaseUrl)
{
    /// <summary>Where the API is assumed to listen before it is chosen.</summary>
    public const string DefaultApiBaseUrl = "https://localhost:5001/";

    private const string KeyPath = @"Software\SmartManagement\Client";
    private const string ModeValue = "ConnectionMode";
    private const string ApiBaseUrlValue = "ApiBaseUrl";

    /// <summary>
    /// A solo desktop, with <c>https://localhost:5001/</c> as the remote fallback.
    /// </summary>
    public static ConnectionSettings Default { get; } = new(ClientMode.Local, DefaultApiBaseUrl);

    /// <summary>
    /// Reads the saved choice. A value that cannot be read, or a key this user
    /// is not allowed to read, warrants no error; the default connection, same
    /// as a fresh install.
    /// </summary>
    public static ConnectionSettings Load()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
            if (key is null) return Default;

            // A missing or unparsable mode becomes Local on its own, without resetting the URL.
            ClientMode modeValue = Enum.TryParse<ClientMode>(key.GetValue(ModeValue) as string, out var mode)
                ? mode
                : ClientMode.Local;
            string? url = key.GetValue(ApiBaseUrlValue) as string;
            // Only an absolute http or https address is kept. A relative, blank or other-scheme
            // value falls back to the default URL, while the mode read above is kept.
            bool isHttpUrl = Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                             && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

            return new ConnectionSettings(
                modeValue,
                isHttpUrl ? url! : DefaultApiBaseUrl);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException
                                       or IOException)
        {
            // Both values revert together, even if one of them was readable.
            return Default;
        }
    }

    public void Save()
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath);
        // The mode is stored by name so that Enum.TryParse in Load can read it back.
        key.SetValue(ModeValue, Mode.ToString(), RegistryValueKind.String);
        key.SetValue(ApiBaseUrlValue, ApiBaseUrl, RegistryValueKind.String);
    }

    /// <summary>
    /// Names the database rather than echoing the connection string, so that
    /// embedded credentials are not put on screen. Falls back to the server
    /// when the string carries no catalogue.
    /// </summary>
    public string Describe(string localConnectionString)
    {
        if (Mode == ClientMode.Remote)
        {
            return "Serveur : " + ApiBaseUrl.TrimEnd('/');
        }

        if (string.IsNullOrWhiteSpace(localConnectionString))
        {
            return "Mono-poste · base en mémoire (données perdues à la fermeture)";
        }

        try
        {
            // A malformed string throws ArgumentException, which is handled below.
            var builder = new DbConnectionStringBuilder { ConnectionString = localConnectionString };
            // Keys are tried in order, so "Data Source" wins over "Server" when both are set.
            string? server = FirstNonEmpty(builder, "Data Source", "Server", "Address", "Addr");
            string? catalog = FirstNonEmpty(builder, "Initial Catalog", "Database");

            // For example, "Server=db1;Database=Stock" gives "Mono-poste · Stock sur db1".
            return catalog is null ? "Mono-poste · " + (server ?? "base locale")
                : "Mono-poste · " + catalog + (server is null ? string.Empty : " sur " + server);
        }
        catch (ArgumentException)
        {
            return "Mono-poste";
        }
    }

    /// <summary>
    /// Null or blank values count as absent. Returns null when no key has one.
    /// </summary>
    internal static string? FirstNonEmpty(DbConnectionStringBuilder builder, params string[] keys) =>
        keys.Select(k => builder.TryGetValue(k, out object? v) ? v?.ToString() : null)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}
