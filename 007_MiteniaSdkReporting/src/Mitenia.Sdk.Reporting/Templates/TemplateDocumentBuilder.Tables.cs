using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Mitenia.Sdk.Reporting.Templates;

public sealed partial class TemplateDocumentBuilder
{
    /// <summary>Fixed-layout table whose grid columns take the given percents of the content width.</summary>
    /// <param name="percents">Column widths in percent.</param>
    /// <param name="bordered">Single grey borders around and between the cells.</param>
    /// <param name="right">Table aligned on the right margin (totals).</param>
    private static W.Table CreateTable(IEnumerable<int> percents, bool bordered, bool right)
    {
        var widths = percents.Select(Width).ToList();
        // The table width is the sum of the column widths, in dxa (twentieths of a point), so it
        // always matches the grid below.
        var properties = new W.TableProperties(new W.TableWidth { Width = widths.Sum().ToString(), Type = TableWidthUnitValues.Dxa });
        if (right) properties.Append(new W.TableJustification { Val = TableRowAlignmentValues.Right });
        if (bordered)
            properties.Append(new W.TableBorders(Border<W.TopBorder>(), Border<W.LeftBorder>(), Border<W.BottomBorder>(),
                Border<W.RightBorder>(), Border<W.InsideHorizontalBorder>(), Border<W.InsideVerticalBorder>()));
        // A fixed layout keeps each column at its grid width instead of letting Word resize it to
        // fit its content.
        properties.Append(new W.TableLayout { Type = TableLayoutValues.Fixed });
        // Cell margins are 20 dxa (1 pt) above and below and 70 dxa (3.5 pt) at the sides. The
        // side margins use their own SDK element types, which take numeric widths.
        properties.Append(new W.TableCellMarginDefault(
            new W.TopMargin { Width = "20", Type = TableWidthUnitValues.Dxa },
            new W.TableCellLeftMargin { Width = 70, Type = TableWidthValues.Dxa },
            new W.BottomMargin { Width = "20", Type = TableWidthUnitValues.Dxa },
            new W.TableCellRightMargin { Width = 70, Type = TableWidthValues.Dxa }));
        // There is one grid column per percent, in the given order. An empty list gives a table
        // with no columns and zero width.
        return new W.Table(properties, new W.TableGrid(widths.Select(w => new W.GridColumn { Width = w.ToString() })));
    }
}
