// Part of the stand-in for Codeuctivity.OpenXmlPowerTools' WmlToHtmlConverter (package not served): writes the
// document body as XHTML. Paragraphs and runs, tables (widths, borders, shading, cell margins, merged cells,
// header rows), inline images as data URIs, breaks, hyperlinks and field results; anything else is skipped.
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace Codeuctivity.OpenXmlPowerTools.OpenXMLWordprocessingMLToHtmlConverter;

internal sealed class HtmlWriter(MainDocumentPart main)
{
    internal static readonly XNamespace X = "http://www.w3.org/1999/xhtml";
    private readonly WordFormats _formats = new(main.StyleDefinitionsPart?.Styles);

    /// <summary>Paragraphs and tables of a container (body, cell, content control…).</summary>
    public IEnumerable<XElement> Blocks(OpenXmlElement container)
    {
        foreach (var child in container.ChildElements)
        {
            switch (child)
            {
                case Paragraph paragraph: yield return Paragraph(paragraph); break;
                case Table table: yield return Table(table); break;
                case SectionProperties or AlternateContent: break;
                default:
                    foreach (var block in Blocks(child)) yield return block;
                    break;
            }
        }
    }

    /// <summary>
    /// Numbering properties are never read, so list paragraphs come out without the number or
    /// bullet text that the library's converter puts in front of them.
    /// </summary>
    private XElement Paragraph(Paragraph paragraph)
    {
        var properties = paragraph.ParagraphProperties;
        var style = properties?.ParagraphStyleId?.Val?.Value ?? _formats.DefaultStyle("paragraph");
        return WordFormats.Styled(new XElement(X + "p", Inlines(paragraph, style)), _formats.Paragraph(properties, style));
    }

    private IEnumerable<XElement> Inlines(OpenXmlElement container, string? paragraphStyle)
    {
        foreach (var child in container.ChildElements)
        {
            switch (child)
            {
                case Run run: yield return Run(run, paragraphStyle); break;
                case Hyperlink link: yield return Link(link, paragraphStyle); break;
                case ParagraphProperties or DeletedRun or MoveFromRun or AlternateContent: break;
                default:
                    foreach (var inline in Inlines(child, paragraphStyle)) yield return inline;
                    break;
            }
        }
    }

    private XElement Run(Run run, string? paragraphStyle)
    {
        var span = new XElement(X + "span");
        foreach (var child in run.ChildElements)
        {
            switch (child)
            {
                case Text text: span.Add(text.Text); break;
                case TabChar: span.Add("\t"); break;
                case Break or CarriageReturn: span.Add(new XElement(X + "br")); break;
                case NoBreakHyphen: span.Add("\u2011"); break;
                case Drawing drawing when Image(drawing) is { } image: span.Add(image); break;
            }
        }
        return WordFormats.Styled(span, _formats.Run(run.RunProperties, paragraphStyle));
    }

    private XElement Link(Hyperlink link, string? paragraphStyle)
    {
        var href = link.Id?.Value is { } id
            ? main.HyperlinkRelationships.FirstOrDefault(r => r.Id == id)?.Uri.ToString()
            : link.Anchor?.Value is { } anchor ? "#" + anchor : null;
        return new XElement(X + "a", href is null ? null : new XAttribute("href", href), Inlines(link, paragraphStyle));
    }

    /// <summary>Picture of the document as a data URI, at the size of its extent.</summary>
    private XElement? Image(Drawing drawing)
    {
        var id = drawing.Descendants<A.Blip>().FirstOrDefault()?.Embed?.Value;
        if (id is null || !main.TryGetPartById(id, out var part) || part is not ImagePart image)
            return null;
        using var buffer = new MemoryStream();
        using (var stream = image.GetStream()) stream.CopyTo(buffer);
        var properties = drawing.Descendants<Wp.DocProperties>().FirstOrDefault();
        var extent = drawing.Descendants<Wp.Extent>().FirstOrDefault();
        return new XElement(X + "img",
            new XAttribute("src", $"data:{image.ContentType};base64,{Convert.ToBase64String(buffer.ToArray())}"),
            new XAttribute("alt", properties?.Description?.Value ?? properties?.Name?.Value ?? string.Empty),
            extent is { Cx: not null, Cy: not null }
                ? new XAttribute("style", $"width:{WordFormats.Pt(extent.Cx.Value / 12700.0)};height:{WordFormats.Pt(extent.Cy.Value / 12700.0)}")
                : null);
    }

    private XElement Table(Table table)
    {
        var properties = table.GetFirstChild<TableProperties>();
        var style = properties?.TableStyle?.Val?.Value ?? _formats.DefaultStyle("table");
        var borders = _formats.TableLayers<TableBorders>(properties, style);
        var margins = _formats.TableLayers<TableCellMarginDefault>(properties, style);

        var css = new Dictionary<string, string>();
        if (WordFormats.Width(properties?.TableWidth) is { } width) css["width"] = width;
        switch (properties?.TableJustification?.Val?.InnerText)
        {
            case "right" or "end": css["margin-left"] = "auto"; css["margin-right"] = "0"; break;
            case "center": css["margin-left"] = css["margin-right"] = "auto"; break;
        }
        if (properties?.TableLayout?.Type?.InnerText == "fixed") css["table-layout"] = "fixed";

        // Each cell with its first grid column and the number of columns it spans.
        var rows = table.Elements<TableRow>().ToList();
        var grid = rows.Select(row =>
        {
            var column = 0;
            return row.Elements<TableCell>().Select(cell =>
            {
                var span = Math.Max(cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1, 1);
                column += span;
                return (Cell: cell, Column: column - span, Span: span);
            }).ToList();
        }).ToList();
        var columns = grid.Select(r => r.Count == 0 ? 0 : r[^1].Column + r[^1].Span).DefaultIfEmpty().Max();

        var head = new XElement(X + "thead");
        var body = new XElement(X + "tbody");
        for (var r = 0; r < rows.Count; r++)
        {
            var tr = new XElement(X + "tr");
            if (rows[r].TableRowProperties?.GetFirstChild<CantSplit>() is not null)
                tr.Add(new XAttribute("style", "break-inside:avoid"));
            foreach (var (cell, column, span) in grid[r])
            {
                if (IsMergeContinuation(cell))
                    continue;
                var rowSpan = 1;
                if (cell.TableCellProperties?.VerticalMerge is not null)
                    while (r + rowSpan < rows.Count && grid[r + rowSpan].Any(g => g.Column == column && IsMergeContinuation(g.Cell)))
                        rowSpan++;
                var edges = (Top: r == 0, Left: column == 0, Bottom: r + rowSpan == rows.Count, Right: column + span >= columns);
                tr.Add(Cell(cell, span, rowSpan, edges, borders, margins));
            }
            // The leading header rows repeat on every printed page.
            var isHeader = rows[r].TableRowProperties?.GetFirstChild<TableHeader>() is not null && !body.HasElements;
            (isHeader ? head : body).Add(tr);
        }
        return WordFormats.Styled(new XElement(X + "table", head.HasElements ? head : null, body), css);
    }

    private static bool IsMergeContinuation(TableCell cell) =>
        cell.TableCellProperties?.VerticalMerge is { } merge && merge.Val?.InnerText != "restart";

    private XElement Cell(TableCell cell, int span, int rowSpan, (bool Top, bool Left, bool Bottom, bool Right) edges,
        IReadOnlyList<OpenXmlElement?> borders, IReadOnlyList<OpenXmlElement?> margins)
    {
        var properties = cell.TableCellProperties;
        IReadOnlyList<OpenXmlElement?> cellMargins = [.. margins, properties?.TableCellMargin];
        // The cell's own border of a side, else the table's: outer on the table's edges, inner between cells.
        string Edge(bool outer, string side, string alias, string inside) => WordFormats.Border(
            WordFormats.Side([properties?.TableCellBorders], side, alias)
            ?? WordFormats.Side(borders, outer ? new[] { side, alias } : new[] { inside }));
        string Padding(string side, string alias, int fallback) =>
            WordFormats.Pt((WordFormats.Twips(WordFormats.Side(cellMargins, side, alias)) ?? fallback) / 20.0);
        var css = new Dictionary<string, string>
        {
            ["border-top"] = Edge(edges.Top, "top", "top", "insideH"),
            ["border-left"] = Edge(edges.Left, "left", "start", "insideV"),
            ["border-bottom"] = Edge(edges.Bottom, "bottom", "bottom", "insideH"),
            ["border-right"] = Edge(edges.Right, "right", "end", "insideV"),
            // Word's default cell margins: 108 twips on the left and on the right.
            ["padding"] = $"{Padding("top", "top", 0)} {Padding("right", "end", 108)} {Padding("bottom", "bottom", 0)} {Padding("left", "start", 108)}",
        };
        if (WordFormats.Width(properties?.TableCellWidth) is { } width) css["width"] = width;
        if (properties?.Shading?.Fill?.Value is { } fill && fill != "auto") css["background-color"] = "#" + fill;
        if (properties?.TableCellVerticalAlignment?.Val?.InnerText is { } align) css["vertical-align"] = align == "center" ? "middle" : align;

        var td = new XElement(X + "td", Blocks(cell));
        if (span > 1) td.Add(new XAttribute("colspan", span));
        if (rowSpan > 1) td.Add(new XAttribute("rowspan", rowSpan));
        return WordFormats.Styled(td, css);
    }
}
