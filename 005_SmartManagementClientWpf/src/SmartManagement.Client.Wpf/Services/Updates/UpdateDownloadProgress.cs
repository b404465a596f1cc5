namespace SmartManagement.Client.Wpf.Services.Updates;

/// <summary>The latest known position in an update download, for a visible progress display.</summary>
public readonly record struct UpdateDownloadProgress(
    long BytesReceived,
    long? TotalBytes,
    bool IsVerifying = false);
