using Mitenia.Sdk.Reporting.Html;
using Mitenia.Sdk.Reporting.Templates;

namespace Mitenia.Sdk.Reporting;

/// <summary>
/// Rapports à partir des modèles Word du dossier des modèles : le modèle est rempli
/// par <see cref="WordTemplateEngine"/>, puis converti en page HTML par <see cref="DocxHtmlConverter"/>.
/// </summary>
public sealed class ReportService(ReportOptions options)
{
    private static readonly string[] Extensions = [".docx", ".dotx"];
    private readonly WordTemplateEngine _engine = new();

    /// <summary>Dossier des modèles.</summary>
    public string TemplatesFolder => options.TemplatesFolder;

    /// <summary>Chemin du premier modèle trouvé parmi <paramref name="names"/> (sans extension), ou null.</summary>
    public string? FindTemplate(params string[] names) =>
        names.SelectMany(name => Extensions.Select(extension => Path.Combine(TemplatesFolder, name + extension)))
            .FirstOrDefault(File.Exists);

    /// <summary>Remplit le modèle avec <paramref name="data"/> et le rend en HTML, sous le titre <paramref name="title"/>.</summary>
    public HtmlReport Render(string template, IDictionary<string, object?> data, string title) =>
        DocxHtmlConverter.Convert(_engine.Render(template, data), title);
}
