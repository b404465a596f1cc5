/*
 * Collects Word body elements (text paragraphs, spacer paragraphs and tables) in call order, and
 * keeps footer lines apart from them. Nothing is written until ToArray runs. It builds an
 * in-memory WordprocessingDocument, adds default styles and a footer part, deep-copies the
 * collected elements into the body, and closes the body with A4 section properties that point to
 * the footer. Save only writes ToArray's bytes, so one builder can produce output many times.
 * Widths and spacing are in twentieths of a point, and font sizes go from points to half-points.
 */
using System.Collections.Immutable;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>Fluent builder for Word documents.</summary>
public sealed partial class TemplateDocumentBuilder
{
    /// <summary>
    /// Usable width between the margins, in twentieths of a point; Width turns a percent into it,
    /// so 50 gives 10206 * 50 / 100 = 5103.
    /// </summary>
    private const int ContentWidth = 10206; // A4 (11906) - 850 left - 850 right
    private const string BorderColor = "A6A6A6";
    private const string HeaderFill = "D9E2F3";
    /// <summary>
    /// Elements stay in call order and are cloned on every ToArray, so this list is never attached
    /// to a document.
    /// </summary>
    private readonly List<OpenXmlElement> _body = [];
    /// <summary>
    /// Each Footer call replaces these lines; when empty, the footer holds only the page-number
    /// line.
    /// </summary>
    private TemplateText[] _footer = [];

    public TemplateDocumentBuilder Paragraph(TemplateText text, int spaceAfter = 4)
    {
        _body.Add(CreateParagraph(text, spaceAfter));
        return this;
    }

    public TemplateDocumentBuilder Title(string text, string color = "1F3864", bool right = false) =>
        Paragraph(new TemplateText(text, Bold: true, Size: 16, Right: right, Color: color), 6);

    public TemplateDocumentBuilder Space(int points = 6)
    {
        // Exact line height in twentieths of a point, with anything below 1 point treated as 1, so
        // 6 gives 120. The run's half-point font size is clamped to 2..72, so 6 gives 12, and the
        // non-breaking space is its only text.
        var lineSpacing = Math.Max(points, 1) * 20;
        _body.Add(new Paragraph(
            new ParagraphProperties(new SpacingBetweenLines { Before = "0", After = "0", Line = lineSpacing.ToString(), LineRule = LineSpacingRuleValues.Exact }),
            new Run(new RunProperties(new FontSize { Val = Math.Clamp(points * 2, 2, 72).ToString() }), new W.Text("\u00A0"))));
        return this;
    }

    public TemplateDocumentBuilder Columns(params TemplateColumn[] columns)
    {
        // One row with one cell per column, each sized from that column's percent.
        var table = CreateTable(columns.Select(c => c.Percent), false, false);
        var row = new W.TableRow();
        foreach (var column in columns)
        {
            // Each line becomes its own paragraph with 1 point after it.
            var cell = CreateCell(Width(column.Percent), column.Lines.Select(l => CreateParagraph(l, 1)));
            // Boxed cells get all four borders, single grey lines of size 4 (in eighths of a
            // point).
            if (column.Boxed) cell.TableCellProperties!.Append(new W.TableCellBorders(Border<W.TopBorder>(), Border<W.LeftBorder>(), Border<W.BottomBorder>(), Border<W.RightBorder>()));
            // Every cell, boxed or not, gets 100 twips of left and right padding.
            cell.TableCellProperties!.Append(new W.TableCellMargin(
                new W.LeftMargin { Width = "100", Type = TableWidthUnitValues.Dxa },
                new W.RightMargin { Width = "100", Type = TableWidthUnitValues.Dxa }));
            row.Append(cell);
        }
        table.Append(row);
        _body.Add(table);
        return this;
    }

    public TemplateDocumentBuilder Table(params TemplateTableColumn[] columns)
    {
        var table = CreateTable(columns.Select(c => c.Percent), true, false);
        // The TableHeader flag makes Word repeat this row on each page the table spans; its cells
        // are 9 pt, shaded with HeaderFill, and aligned as the column says.
        var headerRow = new W.TableRow(new W.TableRowProperties(new W.TableHeader()));
        foreach (var column in columns)
        {
            var cell = CreateCell(Width(column.Percent), [CreateParagraph(new TemplateText(column.Header, true, 9, column.Right), 0)]);
            cell.TableCellProperties!.Append(new Shading { Val = ShadingPatternValues.Clear, Fill = HeaderFill, Color = "auto" });
            headerRow.Append(cell);
        }
        // The single value row is marked CantSplit so it is never broken across a page.
        var valueRow = new W.TableRow(new W.TableRowProperties(new W.CantSplit()));
        foreach (var column in columns) valueRow.Append(CreateCell(Width(column.Percent), [CreateParagraph(new TemplateText(column.Cell, false, 9, column.Right), 0)]));
        table.Append(headerRow, valueRow);
        _body.Add(table);
        return this;
    }

    public TemplateDocumentBuilder Totals(int percent, params TemplateTotal[] rows)
    {
        // The label takes 55% of percent by integer division and the value takes the rest, so the
        // two always add up to percent; for 40 that is 22 and 18.
        var labelWidth = percent * 55 / 100;
        var table = CreateTable([labelWidth, percent - labelWidth], true, true);
        foreach (var row in rows)
            table.Append(new W.TableRow(
                CreateCell(Width(labelWidth), [CreateParagraph(row.Label, 0)]),
                CreateCell(Width(percent - labelWidth), [CreateParagraph(row.Value with { Right = true }, 0)])));
        _body.Add(table);
        return this;
    }

    public TemplateDocumentBuilder Footer(params TemplateText[] lines) { _footer = lines; return this; }

    public void Save(string path)
    {
        // The full path gives a bare file name a directory; CreateDirectory does nothing if it
        // already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, ToArray());
    }

    public byte[] ToArray()
    {
        using var stream = new MemoryStream();
        // The inner using closes the package before stream.ToArray, so all parts are written to
        // the stream; reading it earlier would give incomplete bytes.
        using (var word = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var main = word.AddMainDocumentPart();
            AddStyles(main);
            var footerPart = main.AddNewPart<FooterPart>();
            footerPart.Footer = CreateFooter();
            // Cloning is needed because an element can have only one parent, and it leaves _body
            // reusable. SectionProperties must be the body's last child.
            var body = new W.Body(_body.Select(e => e.CloneNode(true))
                .Concat([new W.SectionProperties(
                    new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(footerPart) },
                    new PageSize { Width = 11906, Height = 16838 },
                    new PageMargin { Top = 850, Bottom = 850, Left = 850U, Right = 850U, Header = 425U, Footer = 425U, Gutter = 0U })]));
            main.Document = new W.Document(body);
        }
        return stream.ToArray();
    }

    private Footer CreateFooter()
    {
        // Footer lines are capped at 8 pt, then a right-aligned "Page X / Y" paragraph is added.
        var footer = new Footer(_footer.Select(l => CreateParagraph(l with { Size = Math.Min(l.Size, 8) }, 0)));
        var paragraph = new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Right }));
        paragraph.Append(Run("Page "));
        paragraph.Append(FieldRuns("PAGE"));
        paragraph.Append(Run(" / "));
        paragraph.Append(FieldRuns("NUMPAGES"));
        footer.Append(paragraph);
        return footer;
    }

    private static void AddStyles(MainDocumentPart main)
    {
        var styles = main.AddNewPart<StyleDefinitionsPart>();
        // Document defaults are Arial 9 pt (18 half-points), French language, single auto line
        // spacing (240) and no space after paragraphs.
        styles.Styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = "Arial", HighAnsi = "Arial", ComplexScript = "Arial", EastAsia = "Arial" },
                    new FontSize { Val = "18" },
                    new Languages { Val = "fr-FR" })),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }))));
    }

    private static Paragraph CreateParagraph(TemplateText text, int spaceAfter)
    {
        // Points become twentieths of a point, so the default 4 gives 80.
        var properties = new ParagraphProperties(new SpacingBetweenLines { After = (spaceAfter * 20).ToString() });
        if (text.Right) properties.Append(new Justification { Val = JustificationValues.Right });
        var runProperties = new RunProperties();
        if (text.Bold) runProperties.Append(new Bold());
        if (text.Italic) runProperties.Append(new Italic());
        if (text.Color is not null) runProperties.Append(new W.Color { Val = text.Color });
        // Points are doubled into half-points; Title's 16 becomes 32.
        runProperties.Append(new FontSize { Val = (text.Size * 2).ToString() });
        return new Paragraph(properties, new Run(runProperties, new Text(text.Text) { Space = SpaceProcessingModeValues.Preserve }));
    }

    private static int Width(int percent) => ContentWidth * percent / 100;

    private static W.TableCell CreateCell(int width, IEnumerable<Paragraph> paragraphs)
    {
        var cell = new W.TableCell(new W.TableCellProperties(new W.TableCellWidth { Width = width.ToString(), Type = TableWidthUnitValues.Dxa }));
        cell.Append(paragraphs);
        // A cell must end with a paragraph, so an empty line list still gets an empty one.
        if (!cell.Elements<Paragraph>().Any()) cell.Append(new Paragraph());
        return cell;
    }

    private static T Border<T>() where T : BorderType, new() => new() { Val = BorderValues.Single, Size = 4, Space = 0, Color = BorderColor };

    /// <summary>
    /// 8 pt run used for the footer's fixed text.
    /// </summary>
    internal static Run Run(string text) => new(new RunProperties(new FontSize { Val = "16" }), new Text(text) { Space = SpaceProcessingModeValues.Preserve });

    /// <summary>
    /// A complex field made of begin, code, separator, cached result and end. The cached "1" shows
    /// until Word updates the field to the real page or page count.
    /// </summary>
    internal static IEnumerable<Run> FieldRuns(string code) => [
        new(new RunProperties(new FontSize { Val = "16" }), new FieldChar { FieldCharType = FieldCharValues.Begin }),
        new(new RunProperties(new FontSize { Val = "16" }), new FieldCode($" {code} ") { Space = SpaceProcessingModeValues.Preserve }),
        new(new RunProperties(new FontSize { Val = "16" }), new FieldChar { FieldCharType = FieldCharValues.Separate }),
        new(new RunProperties(new FontSize { Val = "16" }), new Text("1")),
        new(new RunProperties(new FontSize { Val = "16" }), new FieldChar { FieldCharType = FieldCharValues.End })];
}
