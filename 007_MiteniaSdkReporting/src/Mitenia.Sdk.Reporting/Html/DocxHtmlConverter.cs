using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Codeuctivity.OpenXmlPowerTools.OpenXMLWordprocessingMLToHtmlConverter;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Mitenia.Sdk.Reporting.Html;

/// <summary>
/// Convertit un document Word (.docx) en page HTML autonome, mise en page
/// pour l'écran et pour l'impression.
/// Le document original n'est jamais modifié : conversion sur une copie.
/// </summary>
public static class DocxHtmlConverter
{
    private const double MmPerTwip = 25.4 / 1440.0;
    // Hauteur de ligne du pied de page, en millimètres.
    private const double FooterLineMm = 4.0;

    /// <summary>
    /// Convertit les octets d'un .docx en rapport HTML.
    /// <paramref name="title"/> sert de titre à la page HTML.
    /// </summary>
    public static HtmlReport Convert(byte[] docx, string title)
    {
        using var stream = new MemoryStream();
        stream.Write(docx);

        using var document = WordprocessingDocument.Open(stream, true);
        var main = document.MainDocumentPart
                   ?? throw new InvalidDataException("Le document Word n'est pas valide.");

        // Le convertisseur HTML a besoin du part de styles, absent de certains documents.
        if (main.StyleDefinitionsPart is null)
        {
            var part = main.AddNewPart<StyleDefinitionsPart>();
            part.Styles = new Styles(new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle()),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle())));
            part.Styles.Save();
        }

        var section = main.Document?.Body?.Elements<SectionProperties>().LastOrDefault();

        var (footer, pageNumbers) = ReadFooter(main, section);
        var layout = ReadLayout(section);
        // Espace réservé au pied de page : évite que le contenu du document le recouvre.
        layout = layout with
        {
            Bottom = Math.Max(layout.Bottom, 8 + FooterLineMm * (footer.Count + (pageNumbers ? 1 : 0))),
        };

        var html = WmlToHtmlConverter.ConvertToHtml(document,
            new WmlToHtmlConverterSettings(title));

        var ns = html.Name.Namespace;
        var head = html.Element(ns + "head") ?? new XElement(ns + "head");
        var body = html.Element(ns + "body") ?? new XElement(ns + "body");

        // Accents correctement décodés dans tous les cas.
        head.AddFirst(new XElement(ns + "meta", new XAttribute("charset", "utf-8")));
        head.Add(new XElement(ns + "style", Css(layout, footer, pageNumbers)));

        KeepEmptyParagraphs(body);

        var page = new XElement(ns + "div", new XAttribute("class", "sm-page"), body.Nodes());
        if (footer.Count > 0)
        {
            // Pied de page affiché à l'écran : les paragraphes de texte du pied de page.
            page.Add(new XElement(ns + "div", new XAttribute("class", "sm-footer"),
                string.Join("\n", footer)));
        }

        body.RemoveNodes();
        body.Add(page);

        return new HtmlReport($"<!DOCTYPE html>{html.ToString(SaveOptions.DisableFormatting)}", layout);
    }

    // Un paragraphe tout blanc devient un paragraphe `<p><span></span></p>`
    // vide et le navigateur l'ignore.
    // On y loge un espace insécable pour qu'il occupe sa ligne.
    private static void KeepEmptyParagraphs(XElement body)
    {
        var ns = body.Name.Namespace;
        foreach (var p in body.Descendants(ns + "p")
                     .Where(p => p.Value.All(c => c != '\u00A0' && char.IsWhiteSpace(c))
                                 && !p.Descendants(ns + "img").Any())
                     .ToList())
        {
            var span = p.Descendants(ns + "span").LastOrDefault() ?? p;
            span.RemoveNodes();
            span.Add("\u00A0");
        }
    }

    // --- mise en page ---------------------------------------------------

    private static PageLayout ReadLayout(SectionProperties? section)
    {
        static double Mm(uint? twips, double fallback)
            => twips is > 0 ? Math.Round(twips.Value * MmPerTwip, 1) : fallback;

        var size = section?.GetFirstChild<PageSize>();
        var margin = section?.GetFirstChild<PageMargin>();
        var a4 = PageLayout.A4;
        return new PageLayout(
            Width: Mm(size?.Width?.Value, a4.Width),
            Height: Mm(size?.Height?.Value, a4.Height),
            // Marges signées en twips (valeurs négatives possibles) : on prend la valeur absolue.
            Top: Mm(margin?.Top?.Value is { } top ? (uint)Math.Abs(top) : null, a4.Top),
            Right: Mm(margin?.Right?.Value, a4.Right),
            Bottom: Mm(margin?.Bottom?.Value is { } bottom ? (uint)Math.Abs(bottom) : null, a4.Bottom),
            Left: Mm(margin?.Left?.Value, a4.Left));
    }

    private static (IReadOnlyList<string> Paragraphs, bool PageNumbers) ReadFooter(
        MainDocumentPart main, SectionProperties? section)
    {
        var reference = section?.Elements<FooterReference>()
                            .FirstOrDefault(r => r.Type is null || r.Type.Value == HeaderFooterValues.Default)
                        ?? section?.Elements<FooterReference>().FirstOrDefault();
        var part = reference?.Id?.Value is { } id && main.TryGetPartById(id, out var found)
            ? found as FooterPart
            : main.FooterParts.FirstOrDefault();
        var footer = part?.Footer;
        if (footer is null)
        {
            return (new List<string>(), false);
        }

        var paragraphs = new List<string>();
        var pageNumbers = false;
        foreach (var paragraph in footer.Descendants<Paragraph>())
        {
            // Champ Word PAGE ("Page X / Y") : codes de champ complexes et champs simplifiés.
            var page = paragraph.Descendants<FieldCode>().Any(f => f.Text.Contains("PAGE", StringComparison.OrdinalIgnoreCase))
                       || paragraph.Descendants<SimpleField>()
                           .Any(f => f.Instruction?.Value?.Contains("PAGE", StringComparison.OrdinalIgnoreCase) ?? false);
            if (page)
            {
                pageNumbers = true;
                continue;
            }

            var text = new StringBuilder();
            foreach (var element in paragraph.Descendants())
            {
                if (element is Text t) text.Append(t.Text);
                else if (element is Break) text.Append('\n');
                else if (element is TabChar) text.Append(' ');
            }

            // Un paragraphe par ligne visuelle (sauts de ligne inclus).
            paragraphs.AddRange(text.ToString().Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0));
        }

        return (paragraphs, pageNumbers);
    }

    private static string Css(PageLayout layout, IReadOnlyList<string> footer, bool pageNumbers)
    {
        var invariant = CultureInfo.InvariantCulture;
        string Mm(double value) => value.ToString("0.#", invariant) + "mm";

        var margin = $"{Mm(layout.Top)} {Mm(layout.Right)} {Mm(layout.Bottom)} {Mm(layout.Left)}";

        var sb = new StringBuilder();
        sb.Append($"@page{{size:{Mm(layout.Width)} {Mm(layout.Height)};margin:{margin};");
        if (footer.Count > 0)
        {
            // Texte du pied de page dans la marge basse, à gauche.
            sb.Append($"@bottom-left{{content:\"{CssString(string.Join("\n", footer))}\";white-space:pre-wrap;vertical-align:top;padding-top:3mm;font:7.5pt Arial,sans-serif;color:#555;}}");
        }
        if (pageNumbers)
        {
            sb.Append("@bottom-right{content:\"Page \" counter(page) \" / \" counter(pages);vertical-align:top;padding-top:3mm;font:7.5pt Arial,sans-serif;color:#555;}");
        }
        sb.Append('}');

        // Écran : page blanche sur fond gris.
        sb.Append("html{background:#e5e7eb;}");
        sb.Append("body{margin:0 !important;padding:16px 0 !important;max-width:none !important;}");
        sb.Append($".sm-page{{box-sizing:border-box;width:{Mm(layout.Width)};min-height:{Mm(layout.Height)};margin:0 auto;padding:{margin};");
        sb.Append("background:#fff;box-shadow:0 1px 4px rgba(0,0,0,.3);position:relative;}");
        sb.Append(".sm-footer{margin-top:10mm;padding-top:2mm;border-top:1px solid #ddd;white-space:pre-wrap;font:7.5pt Arial,sans-serif;color:#555;}");
        // Impression : les marges viennent de @page.
        sb.Append("@media print{html,body{background:none !important;padding:0 !important;}");
        sb.Append(".sm-page{width:auto;min-height:0;margin:0;padding:0;box-shadow:none;}.sm-footer{display:none;}");
        // Une rangée de tableau ne doit pas être coupée en deux entre deux pages.
        sb.Append("tr{break-inside:avoid;}}");
        return sb.ToString();
    }

    private static string CssString(string text) =>
        text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", string.Empty).Replace("\n", "\\A ");
}
