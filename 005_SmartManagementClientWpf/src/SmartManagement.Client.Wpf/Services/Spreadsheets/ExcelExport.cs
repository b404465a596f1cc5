/*
 * Builds a one-sheet XLSX workbook in memory and returns its bytes. Build writes rows from top to
 * bottom: a title, an optional subtitle, a blank spacer, a header row, the data rows and an
 * optional totals row. It then freezes all rows through the header, sets the column widths, and
 * covers the header and data rows with both an AutoFilter and a matching hidden defined name.
 * FromPrintData maps a print-data dictionary onto Build's arguments by column key. MakeCell writes
 * native values, and the indices StyleOf returns must match the CellFormats order in Styles.
 */
using DocumentFormat.OpenXml;
using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SmartManagement.Client.Wpf.Services.Spreadsheets;

/// <summary>
/// Generateur XLSX minimal : une feuille, des en-tetes figes, des types natifs et un AutoFilter.
/// </summary>
public static class ExcelExport
{
    public static byte[] Build(string sheetName, string title, string? subtitle, IReadOnlyList<ExcelColumn> columns, IEnumerable<IReadOnlyList<object?>> rows, IReadOnlyList<object?>? totals = null)
    {
        // The inner using disposes the SpreadsheetDocument first, which writes the package into
        // this stream, so ToArray runs only after the workbook is complete.
        using var buffer = new MemoryStream();
        using (var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(buffer, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            // Un seul stylesheet embarque tient lieu de ressource de cellules.
            workbookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorkbookStylesPart>().Stylesheet = Styles();

            var worksheetPart = workbookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
            var sheetData = new SheetData();
            // Holds the next 1-based row index. With a subtitle, the title is row 1, the subtitle
            // row 2, the blank row 3, the header row 4 and data starts at row 5. Without a
            // subtitle, every later row moves up by one.
            uint cursor = 1;

            sheetData.Append(TextRow(cursor++, title, Title));
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                sheetData.Append(TextRow(cursor++, subtitle!, Muted));
            }
            cursor++; // ligne vide de separation

            var headerPosition = cursor;
            var header = new Row { RowIndex = cursor++ };
            for (var i = 0; i < columns.Count; i++)
            {
                header.Append(MakeCell(i, headerPosition, columns[i].Header, Header));
            }
            sheetData.Append(header);

            foreach (var line in rows)
            {
                // Each input line gets a Row, even when all its values are null, so the data rows
                // stay contiguous.
                var row = new Row { RowIndex = cursor };
                for (var i = 0; i < columns.Count; i++)
                {
                    // Short lines leave their trailing columns empty, and values beyond
                    // columns.Count are ignored.
                    var value = i < line.Count ? line[i] : null;
                    if (value is null)
                    {
                        continue;
                    }

                    var cell = MakeCell(i, cursor, value, StyleOf(columns[i].Format, bold: false));
                    if (cell is not null)
                    {
                        row.Append(cell);
                    }
                }
                sheetData.Append(row);
                cursor++;
            }

            // With the header on row 4 and two data rows (5 and 6), cursor is 7 and lastRow is 6.
            // With no rows, lastRow equals the header position.
            var lastRow = cursor - 1; // derniere ligne de donnees, avant les totaux

            if (totals is not null)
            {
                var totalRow = new Row { RowIndex = cursor };
                for (var i = 0; i < columns.Count; i++)
                {
                    if (i >= totals.Count || totals[i] is null)
                    {
                        continue;
                    }

                    // Totals reuse the column's format in its bold variant, except date columns,
                    // which StyleOf never bolds.
                    var cell = MakeCell(i, cursor, totals[i]!, StyleOf(columns[i].Format, bold: true));
                    if (cell is not null)
                    {
                        totalRow.Append(cell);
                    }
                }
                sheetData.Append(totalRow);
            }

            // Children are appended in the order the worksheet schema requires: views, then
            // columns, then sheet data, then the AutoFilter.
            var worksheet = new Worksheet();

            // Les lignes jusqu'aux en-tetes inclus restent figees en haut de l'ecran.
            worksheet.Append(new SheetViews(new SheetView(new Pane
            {
                VerticalSplit = headerPosition,
                TopLeftCell = $"A{headerPosition + 1}",
                ActivePane = PaneValues.BottomLeft,
                State = PaneStateValues.Frozen
            })
            { WorkbookViewId = 0 }));

            // Column Min and Max are 1-based, so column i of the list covers sheet column i + 1.
            worksheet.Append(new Columns(columns.Select((column, i) => new Column
            {
                Min = (uint)(i + 1),
                Max = (uint)(i + 1),
                Width = column.Width,
                CustomWidth = true
            })));

            worksheet.Append(sheetData);

            if (columns.Count > 0)
            {
                // L'AutoFilter couvre la ligne d'en-tetes et les lignes de donnees, sans les totaux.
                worksheet.Append(new AutoFilter { Reference = $"A{headerPosition}:{Letter(columns.Count - 1)}{Math.Max(lastRow, headerPosition)}" });
            }

            worksheetPart.Worksheet = worksheet;

            // GetIdOfPart supplies the relationship id that links this sheet entry to the
            // worksheet part created above.
            var sheets = workbookPart.Workbook.AppendChild(new Sheets());
            sheets.Append(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = SheetName(sheetName)
            });

            // La meme plage est declaree par le nom de plage interne Excel du filtre.
            if (columns.Count > 0)
            {
                // Uses the same sanitised name as the Sheet entry. SheetName replaces apostrophes,
                // so the single quotes around the name stay balanced. LocalSheetId 0 scopes the
                // name to the only sheet.
                workbookPart.Workbook.Append(new DefinedNames(new DefinedName($"'{SheetName(sheetName)}'!$A${headerPosition}:${Letter(columns.Count - 1)}${Math.Max(lastRow, headerPosition)}")
                {
                    Name = "_xlnm._FilterDatabase",
                    LocalSheetId = 0,
                    Hidden = true
                }));
            }

            workbookPart.Workbook.Save();
        }

        return buffer.ToArray();
    }

    /// <summary>Convertit des donnees d'impression (Etat, Lignes, Totaux) en classeur.</summary>
    public static byte[] FromPrintData(string sheetName, IReadOnlyDictionary<string, object?> data, IReadOnlyList<(string Key, ExcelColumn Column)> columns)
    {
        // If "Etat" is missing or not a dictionary, an empty one is used, so the title falls back
        // to sheetName.
        var etat = data.GetValueOrDefault("Etat") as IReadOnlyDictionary<string, object?> ?? new Dictionary<string, object?>();
        var title = etat.GetValueOrDefault("Titre") as string ?? sheetName;
        // Only non-blank parts are joined. If both are missing, the result is an empty string,
        // which Build treats as no subtitle.
        var subtitle = string.Join(" – ", new[] { etat.GetValueOrDefault("Filtres") as string, etat.GetValueOrDefault("Nombre") as string }
            .Where(part => !string.IsNullOrWhiteSpace(part)));

        // Only a sequence of concrete Dictionary<string, object?> is accepted. Otherwise there are
        // no rows. Each line is projected in column order, missing keys become null (empty cells),
        // and the projection is lazy, so Build enumerates it once.
        var rows = (data.GetValueOrDefault("Lignes") as IEnumerable<Dictionary<string, object?>> ?? [])
            .Select(line => (IReadOnlyList<object?>)columns.Select(c => line.GetValueOrDefault(c.Key)).ToList());

        // La premiere colonne de la ligne de totaux porte l'intitule "Total".
        var totals = data.GetValueOrDefault("Totaux") is IReadOnlyDictionary<string, object?> sums
            ? (IReadOnlyList<object?>)columns.Select((c, i) => i == 0 ? (object?)"Total" : sums.GetValueOrDefault(c.Key)).ToList()
            : null;

        // The keys have already been used to order the values, so Build receives only the
        // ExcelColumn descriptions.
        return Build(sheetName, title, subtitle, columns.Select(c => c.Column).ToList(), rows, totals);
    }

    private static Row TextRow(uint index, string text, uint style)
    {
        var row = new Row { RowIndex = index };
        // Places the text in column A only.
        row.Append(MakeCell(0, index, text, style));
        return row;
    }

    /// <summary>Valeurs natives pour que les totaux soient additionnables, jamais du texte “10,96 ”.</summary>
    private static Cell? MakeCell(int column, uint row, object? value, uint style)
    {
        // Column 2 on row 5 gives "C5".
        var reference = $"{Letter(column)}{row}";

        switch (value)
        {
            case DateTime date:
                // Stored as an OLE Automation serial number with no data type, so Excel reads it
                // as a number, and the date style displays it as a date.
                return new Cell { CellReference = reference, StyleIndex = style, CellValue = new CellValue(date.ToOADate().ToString(CultureInfo.InvariantCulture)) };
            case DateOnly date:
                return MakeCell(column, row, date.ToDateTime(TimeOnly.MinValue), style);
            case decimal or double or float or int or long or short:
                // Every numeric type goes through decimal and invariant culture, so the separator
                // is always a dot, for example "10.96".
                var number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return new Cell { CellReference = reference, StyleIndex = style, CellValue = new CellValue(number.ToString(CultureInfo.InvariantCulture)) };
            case bool flag:
                // Booleans become the text "Oui" or "Non" through the default branch.
                return MakeCell(column, row, flag ? "Oui" : "Non", style);
            case null or DBNull:
                return null;
            default:
                // Other values are formatted with the current culture and written as inline
                // strings. Space preservation keeps leading and trailing spaces. Empty text
                // produces no cell.
                var text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
                return text.Length == 0
                    ? null
                    : new Cell { CellReference = reference, StyleIndex = style, DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve }) };
        }
    }

    // Styles simples par index stable : 0 defaut, 1 titre, 2 en-tete, 3 date, 4 montant,
    // 5 quantite, 6 pourcentage, 7 entier, 8 gras, 9 a 12 variantes grasses des formats
    // numeriques, 13 texte discret.
    private const uint Default = 0, Title = 1, Header = 2, Date = 3, Amount = 4, Quantity = 5, Percent = 6,
        Integer = 7, Bold = 8, BoldAmount = 9, BoldQuantity = 10, BoldPercent = 11, BoldInteger = 12, Muted = 13;

    /// <summary>
    /// For unlisted formats, bold selects Bold (8) and anything else selects Default (0).
    /// </summary>
    private static uint StyleOf(ExcelFormat format, bool bold) => (format, bold) switch
    {
        (ExcelFormat.Amount, false) => Amount,
        (ExcelFormat.Amount, true) => BoldAmount,
        (ExcelFormat.Quantity, false) => Quantity,
        (ExcelFormat.Quantity, true) => BoldQuantity,
        (ExcelFormat.Percent, false) => Percent,
        (ExcelFormat.Percent, true) => BoldPercent,
        (ExcelFormat.Integer, false) => Integer,
        (ExcelFormat.Integer, true) => BoldInteger,
        (ExcelFormat.Date, _) => Date,
        (_, true) => Bold,
        _ => Default
    };

    // Codes des formats numeriques et couleurs ARGB du stylesheet.
    private const string AmountFormat = "#,##0.00", QuantityFormat = "#,##0.###", IntegerFormat = "#,##0";
    /// <summary>
    /// ARGB values whose leading FF is full opacity.
    /// </summary>
    private const string DarkFill = "FF1F2937", MutedText = "FF6B7280", HeaderFill = "FFF3F4F6";

    private static Stylesheet Styles()
    {
        // Custom format ids start at 164, above the range Excel reserves for built-in formats.
        var formats = new NumberingFormats(
            new NumberingFormat { NumberFormatId = 164, FormatCode = "dd/mm/yyyy" },
            new NumberingFormat { NumberFormatId = 165, FormatCode = AmountFormat },
            new NumberingFormat { NumberFormatId = 166, FormatCode = QuantityFormat },
            new NumberingFormat { NumberFormatId = 167, FormatCode = "0.0" }, // pourcentage deja mis a l'echelle
            new NumberingFormat { NumberFormatId = 168, FormatCode = IntegerFormat });

        // Font indices are 0 default, 1 bold 14-point title, 2 bold white for the header, 3 bold,
        // and 4 small grey italic for muted text.
        var fonts = new Fonts(
            new Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" }),
            new Font(new Bold(), new FontSize { Val = 14 }, new FontName { Val = "Calibri" }),
            new Font(new Bold(), new FontSize { Val = 11 }, new Color { Rgb = "FFFFFFFF" }, new FontName { Val = "Calibri" }),
            new Font(new Bold(), new FontSize { Val = 11 }, new FontName { Val = "Calibri" }),
            new Font(new Italic(), new FontSize { Val = 10 }, new Color { Rgb = MutedText }, new FontName { Val = "Calibri" }));

        // The first two fills are the None and Gray125 entries the format reserves, so the custom
        // fills are indices 2 and 3.
        var fills = new Fills(
            new Fill(new PatternFill { PatternType = PatternValues.None }),
            new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
            new Fill(new PatternFill(new ForegroundColor { Rgb = DarkFill }) { PatternType = PatternValues.Solid }),
            new Fill(new PatternFill(new ForegroundColor { Rgb = HeaderFill }) { PatternType = PatternValues.Solid }));

        // A single empty border that every CellStyle refers to through BorderId 0.
        var borders = new Borders(new Border());

        // L'ordre des Cell* doit rester celui attendu par Cell/@s et les constantes StyleOf.
        var cellFormats = new CellFormats(
            CellStyle(0, 0, 0),
            CellStyle(1, 0, 0),
            CellStyle(2, 2, 0),
            CellStyle(0, 0, 164),
            CellStyle(0, 0, 165),
            CellStyle(0, 0, 166),
            CellStyle(0, 0, 167),
            CellStyle(0, 0, 168),
            CellStyle(3, 3, 0),
            CellStyle(3, 3, 165),
            CellStyle(3, 3, 166),
            CellStyle(3, 3, 167),
            CellStyle(3, 3, 168),
            CellStyle(4, 0, 0));

        // The child order follows the stylesheet schema. For example, Header (2) resolves to the
        // white bold font on the dark fill.
        return new Stylesheet(formats, fonts, fills, borders, new CellStyleFormats(new CellFormat()), cellFormats);
    }

    /// <summary>
    /// Apply flags are set only for non-zero ids, so zero components fall back to the defaults.
    /// </summary>
    internal static CellFormat CellStyle(uint font, uint fill, uint numberFormat) => new()
    {
        FontId = font,
        FillId = fill,
        BorderId = 0,
        NumberFormatId = numberFormat,
        ApplyFont = font != 0,
        ApplyFill = fill != 0,
        ApplyNumberFormat = numberFormat != 0
    };

    /// <summary>Excel interdit [ ] : * ? / \ ' et limite le nom d'onglet a 31 caracteres.</summary>
    private static string SheetName(string name)
    {
        // Each forbidden character becomes a space and the result is trimmed, so "Stock: A/B"
        // becomes "Stock  A B".
        var safe = new string(name.Select(c => "[]:*?/\\'".Contains(c) ? ' ' : c).ToArray()).Trim();
        // A name made only of forbidden characters or spaces falls back to "Feuille1". Longer
        // names are cut to 31 characters.
        return safe.Length == 0 ? "Feuille1" : safe[..Math.Min(31, safe.Length)];
    }

    /// <summary>
    /// Converts a 0-based index to a letter column name in bijective base 26: 0 gives A, 25 gives Z
    /// and 26 gives AA.
    /// </summary>
    private static string Letter(int index)
    {
        var letters = string.Empty;
        // Tracing 27: i = 28 gives 'B', then i = 1 gives 'A', producing "AB". Subtracting 1 before
        // each step is what stops the loop from producing a zero digit.
        for (var i = index + 1; i > 0; i = (i - 1) / 26)
        {
            letters = (char)('A' + (i - 1) % 26) + letters;
        }

        return letters;
    }
}
