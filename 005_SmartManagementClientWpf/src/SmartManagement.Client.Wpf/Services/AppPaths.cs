using System.IO;

namespace SmartManagement.Client.Wpf.Services;

/// <summary>Dossiers de travail de l'application dans le profil de l'utilisateur.</summary>
public static class AppPaths
{
    /// <summary>Chemin d'un rapport généré, dans le dossier temporaire des rapports (créé au besoin).</summary>
    public static string CreateReportPath(string fileName, string extension)
    {
        var folder = Path.Combine(Path.GetTempPath(), "SmartManagement", "Rapports");
        Directory.CreateDirectory(folder);
        // Invalid file-name characters are dropped, not replaced: "a/b:c" gives "abc". Any
        // extension on fileName is discarded and `extension` is appended verbatim, so it must
        // carry its own dot.
        return Path.Combine(folder, string.Concat(Path.GetFileNameWithoutExtension(fileName).Split(Path.GetInvalidFileNameChars())) + extension);
    }
}
