/*
 * Checks the Word template engine and the report service on a template built in code. Placeholders
 * resolve dotted paths, repeat table rows over a list, show or hide a paragraph depending on
 * whether a value is present, format numbers and insert an image. The first test inspects the
 * filled document through the Open XML SDK; the second saves the template to a temporary folder,
 * lets the service find it by name and checks the HTML it renders.
 */
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Mitenia.Sdk.Reporting;
using Mitenia.Sdk.Reporting.Templates;

namespace SmartManagement.Tests.Reporting;

public class ReportingTests
{
    // PNG de 1 × 1 pixel.
    private static readonly byte[] Logo = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>
    /// {{?Note}} keeps its paragraph only when Note has a value and {{!Note}} only when it has
    /// none, so exactly one of the two survives rendering.
    /// </summary>
    private static TemplateDocumentBuilder Template() => new TemplateDocumentBuilder()
        .Title("{{Societe.Nom}}")
        .Paragraph("{{@Logo:2cm}}")
        .Paragraph("{{?Note}}Note : {{Note}}")
        .Paragraph("{{!Note}}Sans note")
        .Table(new TemplateTableColumn("Article", "{{Lignes.Libelle}}", 70, false),
            new TemplateTableColumn("Montant", "{{Lignes.Montant:N2}}", 30, true))
        .Totals(40, new TemplateTotal("Total", "{{Total:N2}}"))
        .Footer("Atlas SARL – Casablanca");

    /// <summary>
    /// Passing null as note selects the "Sans note" paragraph; passing text selects "Note : …".
    /// </summary>
    private static Dictionary<string, object?> Data(string? note) => new()
    {
        ["Societe"] = new Dictionary<string, object?> { ["Nom"] = "Atlas SARL" },
        ["Logo"] = Logo,
        ["Note"] = note,
        ["Lignes"] = new List<Dictionary<string, object?>>
        {
            new() { ["Libelle"] = "Stylo", ["Montant"] = 12.5m },
            new() { ["Libelle"] = "Cahier", ["Montant"] = 30m },
        },
        ["Total"] = 42.5m,
    };

    [Fact]
    public void Engine_fills_values_repeats_rows_applies_conditions_and_inserts_the_image()
    {
        // The invariant culture makes N2 render 12.5 as 12.50, the form the table assertions
        // expect.
        var engine = new WordTemplateEngine { Culture = CultureInfo.InvariantCulture };
        using var stream = new MemoryStream(engine.Render(Template().ToArray(), Data(null)));
        using var document = WordprocessingDocument.Open(stream, false);
        var body = document.MainDocumentPart!.Document!.Body!;
        var paragraphs = body.Descendants<Paragraph>().Select(p => p.InnerText).ToList();

        Assert.Contains("Atlas SARL", paragraphs);
        Assert.Contains("Sans note", paragraphs);
        // No paragraph may start with Note, because Note is null, and no placeholder braces may be
        // left unfilled.
        Assert.DoesNotContain(paragraphs, p => p.StartsWith("Note") || p.Contains("{{"));
        // The header row is followed by one row per item in Lignes, in order.
        Assert.Equal(["ArticleMontant", "Stylo12.50", "Cahier30.00"],
            body.Elements<Table>().First().Elements<TableRow>().Select(r => r.InnerText));
        // The totals block is the last table, and its single value is formatted with N2.
        Assert.Equal("Total42.50", body.Elements<Table>().Last().InnerText);
        // The logo placeholder becomes one drawing backed by one image part.
        Assert.Single(body.Descendants<Drawing>());
        Assert.Single(document.MainDocumentPart.ImageParts);
    }

    [Fact]
    public void Service_finds_the_template_and_renders_the_filled_document_as_html()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Template().Save(Path.Combine(folder, "Facture.docx"));
        var service = new ReportService(new ReportOptions { TemplatesFolder = folder });
        // Only Facture.docx exists in the folder, so looking for Devis alone finds nothing.
        Assert.Null(service.FindTemplate(["Devis"]));

        // With Devis missing, the lookup falls through to Facture; the third argument becomes the
        // HTML title.
        var html = service.Render(service.FindTemplate(["Devis", "Facture"])!, Data("Livrer le matin"), "Facture F-1").Html;

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("<title>Facture F-1</title>", html);
        // The title paragraph is rendered bold.
        Assert.Matches("<span style=\"[^\"]*font-weight:bold[^\"]*\">Atlas SARL</span>", html);
        Assert.Contains(">Note : Livrer le matin</span>", html);
        Assert.DoesNotContain("Sans note", html);
        // The data row for Cahier carries a top border on its cell.
        Assert.Matches("<td [^>]*border-top:0.5pt solid #A6A6A6[^>]*><p[^>]*><span[^>]*>Cahier</span>", html);
        Assert.Contains("<img src=\"data:image/png;base64,", html);
        Assert.Contains("<div class=\"sm-footer\">Atlas SARL – Casablanca</div>", html);
        Directory.Delete(folder, true);
    }
}
