/*
 * Checks a JSON manifest at the configured address for a newer version, then downloads the
 * installer it names into a temporary folder, checks the file against the published SHA-256 digest
 * and starts it through the shell. CheckAsync returns the manifest only when its version parses
 * and is greater than the running one. DownloadAsync takes that manifest, streams the installer to
 * disk while reporting progress, and returns the path that LaunchInstaller expects. All requests
 * go through one static HttpClient.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;

namespace SmartManagement.Client.Wpf.Services.Updates;

/// <summary>
/// Mises à jour publiées à l'adresse du manifeste (clé de configuration <c>Updates:ManifestUrl</c>) : le manifeste
/// donne la version, l'adresse de l'installateur et son empreinte SHA-256, vérifiée après le téléchargement.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>
    /// Shared by every instance, so connections are reused across checks and downloads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Null when the setting is missing or is not an absolute URI; IsConfigured is then false and
    /// CheckAsync returns null without a request.
    /// </summary>
    private readonly Uri? _manifestUrl;

    public UpdateService(IConfiguration configuration)
    {
        _manifestUrl = Uri.TryCreate(configuration["Updates:ManifestUrl"], UriKind.Absolute, out var url) ? url : null;
    }

    public Version CurrentVersion { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly).GetName().Version ?? new Version(1, 0, 0, 0);

    public bool IsConfigured => _manifestUrl is not null;

    public async Task<UpdateManifest?> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (_manifestUrl is null) return null;
        var manifest = await Http.GetFromJsonAsync<UpdateManifest>(_manifestUrl, cancellationToken)
                       ?? throw new InvalidDataException("Le manifeste de mise à jour est vide.");
        return Version.TryParse(manifest.Version, out var version) && version > CurrentVersion ? manifest : null;
    }

    public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A relative installer address such as "setup.exe" resolves against the manifest address,
        // and an absolute one replaces it. With no manifest address, only an absolute Url can be
        // parsed.
        var url = _manifestUrl is null ? new Uri(manifest.Url) : new Uri(_manifestUrl, manifest.Url);
        var folder = Path.Combine(Path.GetTempPath(), "SmartManagement", "Updates");
        Directory.CreateDirectory(folder);
        // The file takes the last segment of the URL path, and File.Create truncates, so a second
        // download with the same name overwrites the first.
        var path = Path.Combine(folder, Path.GetFileName(url.LocalPath));

        // Completing on headers lets the body be read chunk by chunk for progress reports instead
        // of being buffered whole.
        using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            // Null when the server sends no length; progress then carries only the received count.
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                progress?.Report(new UpdateDownloadProgress(received, total));
            }
            // Sent once after the last chunk so the UI can show the check. The block ends here so
            // the file is closed before it is reopened for hashing.
            progress?.Report(new UpdateDownloadProgress(received, total, IsVerifying: true));
        }

        await using (var file = File.OpenRead(path))
        {
            // ToHexString yields uppercase; the comparison ignores case and trims the published
            // digest, so a lowercase or padded value still matches.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
            if (string.Equals(hash, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)) return path;
        }

        // Reached only on a mismatch, after the read stream is disposed, so the file can be
        // deleted.
        File.Delete(path);
        throw new InvalidDataException("Le fichier téléchargé ne correspond pas à l'empreinte publiée : il a été supprimé.");
    }

    /// <summary>
    /// Shell execution opens the path by its file type rather than requiring an executable.
    /// </summary>
    public void LaunchInstaller(string installerPath) =>
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
}
