/*
 * Writes a displayed list to an .xlsx file and reads OpenXML workbook cells. WriteAsync turns the
 * title, data and columns into bytes with ExcelExport.FromPrintData, saves them, and reports
 * success or a write failure through the notification service. FileName derives a file name from
 * the title and today's date. The cell helpers resolve shared and inline strings, recover article
 * codes that Excel stores in exponent form, parse numbers written in either French or English
 * notation, and convert column letters to 1-based indexes and back.
 */
using System.IO;
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SmartManagement.Client.Wpf.Services.Notifications;

namespace SmartManagement.Client.Wpf.Services.Spreadsheets;

/// <summary>Export Excel d'une liste affichée.</summary>
public static class ListExcelExport
{
    public static async Task WriteAsync(string path, string title, IReadOnlyDictionary<string, object> data,
        IReadOnlyList<(string Path, ExcelColumn Column)> columns, INotificationService notifications)
    {
        try
        {
            // Only IOException is caught, for example when Excel holds the file open, and it
            // becomes an error notification; any other exception reaches the caller.
            await File.WriteAllBytesAsync(path, ExcelExport.FromPrintData(title, data, columns));
            notifications.Success("Liste exportée : " + Path.GetFileName(path), title);
        }
        catch (IOException ex)
        {
            notifications.Error("Impossible d'écrire le fichier (est-il ouvert dans Excel ?) : " + ex.Message, title);
        }
    }

    public static string FileName(string title)
        => string.Concat(title.Split(Path.GetInvalidFileNameChars())) + $" {DateTime.Today:yyyy-MM-dd}.xlsx";
}

/// <summary>Lecture d'un classeur OpenXML (feuilles, cellules).</summary>
public static class SpreadsheetCells
{
    public static string Normalize(string? text)
    {
        var scratch = new StringBuilder();
        // FormD splits an accented letter into its base letter and a combining mark, which the
        // loop drops. Whitespace runs then collapse to single spaces and the ends are trimmed, so
        // "  Élément   HT " gives "element ht".
        var decomposed = (text ?? string.Empty).Normalize(NormalizationForm.FormD);
        for (var i = 0; i < decomposed.Length; i++)
        {
            var character = decomposed[i];
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            scratch.Append(char.IsWhiteSpace(character) ? ' ' : char.ToLowerInvariant(character));
        }
        return string.Join(' ', scratch.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Without a shared string table this returns an empty array, and every shared-string cell then
    /// reads as empty.
    /// </summary>
    public static string[] SharedStrings(WorkbookPart workbookPart)
        => workbookPart.SharedStringTablePart?.SharedStringTable?
               .Elements<SharedStringItem>().Select(i => i.InnerText).ToArray() ?? Array.Empty<string>();

    public static string Text(this Cell cell, string[] strings)
    {
        // A shared-string cell stores an index into the table; a non-numeric or out-of-range index
        // yields an empty string instead of throwing.
        if (cell.DataType?.Value == CellValues.SharedString)
            return int.TryParse(cell.CellValue?.Text, out var index) && index >= 0 && index < strings.Length
                ? strings[index]
                : string.Empty;

        if (cell.DataType?.Value == CellValues.InlineString)
            return cell.InlineString?.InnerText ?? string.Empty;

        return cell.CellValue?.Text ?? string.Empty;
    }

    /// <summary>Code article tel qu'il a été saisi (sans arrondi) : les codes ISBN-13 dépassent les
    /// 15 chiffres significatifs d'un double, qui les altérerait (9 788 189 488 329 → 9 788 189 488 330).
    /// </summary>
    public static string CodeText(this Cell cell, string[] strings)
    {
        var text = Text(cell, strings).Trim();
        // Excel stocke les nombres saisis ainsi : 9788189488329 → « 9.788189488329E+12 ».
        if ((cell.DataType is null || cell.DataType.Value == CellValues.Number)
            && text.Contains('E', StringComparison.OrdinalIgnoreCase)
            && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var exact))
            return exact.ToString("0.##########", CultureInfo.InvariantCulture);

        return text;
    }

    public static decimal? Number(this Cell cell, string text)
    {
        if (text.Length == 0) return null;
        // Untyped and number cells are parsed as invariant doubles and rounded to 6 decimals, so
        // 0.30000000000000004 becomes 0.3. Text that fails this parse, such as "3,5", falls
        // through to ParseTyped.
        if (cell?.DataType is null || cell.DataType.Value == CellValues.Number)
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return Math.Round((decimal)value, 6);
        return ParseTyped(text);
    }

    /// <summary>
    /// Nombre saisi à la française (« 3,5 ») ou à l'anglaise (« 3.5 ») ; le séparateur des milliers est
    /// ignoré. Nombre ambigu (« 1.234 ») : traité comme un décimal, ce que l'utilisateur a tapé.
    /// </summary>
    public static decimal? ParseTyped(string text)
    {
        // Plain, narrow no-break and no-break spaces are removed, as is a trailing percent sign;
        // "50%" yields 50, not 0.5.
        var kept = new string(text.Where(c => !char.IsWhiteSpace(c) && c != '\u202F' && c != '\u00A0').ToArray())
            .TrimEnd('%');
        if (kept.Length == 0) return null;

        var lastComma = kept.LastIndexOf(',');
        var lastDot = kept.LastIndexOf('.');
        // When both marks appear, the later one is decimal ("1.234,5" gives ','). A single lone
        // mark is decimal. A repeated mark, as in "1,234,567", marks thousands only.
        char? decimalSeparator = lastComma >= 0 && lastDot >= 0
            ? (lastComma > lastDot ? ',' : '.')
            : lastComma >= 0 && kept.Count(c => c == ',') == 1 ? ','
            : lastDot >= 0 && kept.Count(c => c == '.') == 1 ? '.'
            : null;

        var builder = new StringBuilder();
        foreach (var character in kept)
        {
            // Tracing "1.234,5": the comma becomes '.', the dot is dropped, giving "1234.5".
            // Letters or an exponent make the parse fail and return null.
            if (character == decimalSeparator) { builder.Append('.'); continue; }
            if (character is ',' or '.') continue;
            builder.Append(character);
        }
        return decimal.TryParse(builder.ToString(),
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    public static IEnumerable<(int Index, Cell Cell)> Cells(this Row row)
    {
        var index = 0;
        foreach (var cell in row.Elements<Cell>())
        {
            var reference = cell.CellReference?.Value;
            // Sparse rows omit empty cells, so the index comes from the cell reference; a cell
            // without one takes the previous index plus one.
            index = reference is null ? index + 1 : ColumnIndex(reference);
            yield return (index, cell);
        }
    }

    public static int ColumnIndex(string reference)
    {
        var index = 0;
        // Letters are read in bijective base 26, and row digits stop the loop: "AB" is 1×26+2 = 28
        // and "$C$5" is 3.
        foreach (var letter in reference.Replace("$", string.Empty).TakeWhile(char.IsLetter))
            index = index * 26 + char.ToUpperInvariant(letter) - 'A' + 1;
        return index;
    }

    public static string ColumnName(int index)
    {
        var name = string.Empty;
        // For 28, (28−1)%26 = 1 gives 'B', then the index becomes 1, which gives 'A', so the
        // result is "AB". Zero or a negative index returns an empty string.
        for (; index > 0; index = (index - 1) / 26)
            name = (char)('A' + ((index - 1) % 26)) + name;
        return name;
    }
}
