/*
 * Keeps each company's favorites and recently opened records in a JSON file under the user's
 * application data folder. Every change reloads the file, builds a new record with `with` and
 * writes the whole file back, so nothing is cached between calls. A missing company id reads as
 * empty and skips the write. Unreadable or unwritable files are logged and treated as empty
 * instead of throwing.
 */
using System.IO;
using System.Text.Json;

namespace SmartManagement.Client.Wpf.Services.Navigation;

/// <summary>What has been saved for one company: pinned entries and opened records.</summary>
public sealed record NavigationPreferences(
    IReadOnlyList<string>? Favorites,
    IReadOnlyList<RecentItem> Recents)
{
    /// <summary>
    /// Shared default for a missing company, a missing or unreadable file, or a null
    /// deserialization result.
    /// </summary>
    public static readonly NavigationPreferences Empty = new(null, []);
}

/// <summary>
/// Reads and writes the favorites and recents. One file per company: they name
/// menu entries and records, which mean nothing outside the company that holds
/// them.
/// </summary>
internal static class NavigationStore
{
    public const int MaxRecents = 10;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static NavigationPreferences Load(Guid? companyId)
    {
        if (companyId is not { } id || !File.Exists(PathFor(id)))
            return NavigationPreferences.Empty;

        try
        {
            var stored = JsonSerializer.Deserialize<NavigationPreferences>(File.ReadAllText(PathFor(id)));
            // A file without a recents array can leave Recents null after deserialization, so it
            // is replaced by an empty list that Remember and Forget can filter.
            return stored is null
                ? NavigationPreferences.Empty
                : stored with { Recents = stored.Recents ?? [] };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt file empties the rail, it must not stop the application.
            Serilog.Log.Warning(exception, "Favoris et récents illisibles, ignorés");
            return NavigationPreferences.Empty;
        }
    }

    public static NavigationPreferences Remember(Guid? companyId, RecentItem item)
    {
        var current = Load(companyId);
        // The new item goes first and any older entry with the same Id is dropped before the cap,
        // so reopening a record moves it to the top: [A, B, C] plus B gives [B, A, C], and an
        // eleventh distinct record pushes out the last one.
        var updated = current with
        {
            Recents = new[] { item }
                .Concat(current.Recents.Where(r => r.Id != item.Id))
                .Take(MaxRecents)
                .ToList()
        };

        Save(companyId, updated);
        return updated;
    }

    public static NavigationPreferences Forget(Guid? companyId, Guid id)
    {
        var current = Load(companyId);
        var updated = current with { Recents = current.Recents.Where(r => r.Id != id).ToList() };

        Save(companyId, updated);
        return updated;
    }

    public static NavigationPreferences SetFavorites(Guid? companyId, IReadOnlyList<string> favorites)
    {
        var updated = Load(companyId) with { Favorites = favorites };

        Save(companyId, updated);
        return updated;
    }

    private static void Save(Guid? companyId, NavigationPreferences preferences)
    {
        // Without a company there is no file to write, and callers still get the updated
        // preferences in memory.
        if (companyId is not { } id)
            return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathFor(id))!);
            File.WriteAllText(PathFor(id), JsonSerializer.Serialize(preferences, Json));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Losing a favorite must not cost an entry.
            Serilog.Log.Warning(exception, "Favoris et récents non enregistrés");
        }
    }

    /// <summary>
    /// The N format writes the Guid as 32 hex digits without hyphens.
    /// </summary>
    private static string PathFor(Guid companyId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SmartManagement",
        $"navigation-{companyId:N}.json");
}
