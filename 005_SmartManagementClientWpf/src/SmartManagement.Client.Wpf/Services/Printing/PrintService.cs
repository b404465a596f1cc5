using System.IO;
using Microsoft.Extensions.Configuration;
using Mitenia.Sdk.Reporting;
using Mitenia.Sdk.Reporting.Wpf;

namespace SmartManagement.Client.Wpf.Services.Printing;

/// <summary>
/// Impression et aperçu des documents, par les modèles du poste via
/// Mitenia.Sdk.Reporting.
/// </summary>
public sealed class PrintService : IPrintService
{
    private readonly ReportService _reports;

    public PrintService(IConfiguration configuration)
    {
        // Sans dossier configuré, les modèles sont rangés dans le dossier de données
        // de l'application.
        var options = configuration.GetSection("Reporting").Get<ReportOptions>()
                      ?? new ReportOptions();
        if (string.IsNullOrWhiteSpace(configuration["Reporting:TemplatesFolder"]))
            options.TemplatesFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SmartManagement", "Modeles");
        _reports = new ReportService(options);
        var currency = configuration["Reporting:Currency"];
        Currency = currency is { Length: > 0 } ? currency : "DH";
    }

    /// <summary>Dossier des modèles du poste.</summary>
    public string TemplatesFolder => _reports.TemplatesFolder;

    /// <summary>Devise d'affichage des montants, telle que configurée.</summary>
    public string Currency { get; }

    public Task PreviewAsync(string title, IDictionary<string, object?> data,
        params string[] templateNames)
        => PreviewAsync(title, data, null, templateNames);

    public async Task PreviewAsync(string title, IDictionary<string, object?> data,
        ReportPreviewOptions? options, params string[] templateNames)
    {
        // Le rendu se fait hors du fil de l'interface pour qu'elle ne fige pas.
        var document = await Task.Run(() =>
        {
            PrintTemplates.EnsureDefaults(_reports.TemplatesFolder);
            var template = _reports.FindTemplate(templateNames)
                           ?? throw new FileNotFoundException(
                               $"Aucun modèle « {string.Join(" » ou « ", templateNames)} » dans {_reports.TemplatesFolder}.");
            var rendered = _reports.Render(template, data, title);
            _ = rendered.Html;
            return rendered;
        });

        ReportPreview.Show(document, null, options);
    }
}
