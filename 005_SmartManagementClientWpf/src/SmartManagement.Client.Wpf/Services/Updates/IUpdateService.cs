namespace SmartManagement.Client.Wpf.Services.Updates;

/// <summary>Checks for a newer published client version and installs it on request.</summary>
public interface IUpdateService
{
    /// <summary>The running application's version.</summary>
    Version CurrentVersion { get; }

    /// <summary>True when an update endpoint is configured.</summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Fetches the manifest and compares its version with <see cref="CurrentVersion"/>,
    /// returning the manifest when its version is newer, or null when up to date.
    /// </summary>
    Task<UpdateManifest?> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads the installer described by the manifest and returns its path.
    /// </summary>
    Task<string> DownloadAsync(UpdateManifest manifest, IProgress<UpdateDownloadProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts the installer and returns immediately, so the caller can exit.
    /// </summary>
    void LaunchInstaller(string installerPath);
}
