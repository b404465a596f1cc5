using Mitenia.Sdk.Reporting.Wpf;

namespace SmartManagement.Client.Wpf.Services.Printing;

/// <summary>
/// Local report printing from the templates held in the templates folder.
/// </summary>
public interface IPrintService
{
    /// <summary>Folder holding the templates.</summary>
    string TemplatesFolder { get; }

    /// <summary>Currency code of the printed amounts.</summary>
    string Currency { get; }

    /// <summary>Opens the chosen templates in the preview window.</summary>
    Task PreviewAsync(string title, IDictionary<string, object?> data, params string[] templateNames);

    /// <summary>Opens the preview with explicit options.</summary>
    Task PreviewAsync(string title, IDictionary<string, object?> data,
        ReportPreviewOptions options, params string[] templateNames);
}
