namespace SmartManagement.Client.Wpf.Services.Updates;

/// <summary>
/// What a client wants verified against its own bytes before applying it.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string Url,
    string Sha256,
    string? Changelog = null,
    bool Mandatory = false);
