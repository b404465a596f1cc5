using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Services.Spreadsheets;
using Spreadsheet = DocumentFormat.OpenXml.Spreadsheet;

namespace SmartManagement.Client.Wpf.Services.Inventory;

/// <summary>
/// Reads and writes the article inventory spreadsheet built on the embedded
/// <c>fl_article_invetaire.xlsx</c> template.
/// The file carries a real Excel table. This class fills that table: reference, designation,
/// family and stock quantity are written into new rows, while the counted quantity is left for
/// the user. The ecart column is a calculated column, so every row is differenced automatically.
/// The warehouse identifier and the export date are stored as hidden defined names so that a
/// filled file can be bound back to its export.
/// </summary>
public static class InventoryWorkbook
{
    /// <summary>The embedded template, resolved like the other spreadsheet templates.</summary>
    public const string TemplateResourceName = "Gabarits.fl_article_invetaire.xlsx";

    /// <summary>Name of the defined name holding the warehouse identifier.</summary>
    private const string WarehouseName = "SM_Entrepot";

    /// <summary>Name of the defined name holding the export date.</summary>
    private const string GeneratedAtName = "SM_DateTirage";

    /// <summary>
    /// Normalised text of the label above the table next to which the export date is written.
    /// </summary>
    private const string DateLabel = "date de tirage";
    /// <summary>Opens the embedded template. The caller owns the returned stream.</summary>
    public static Stream OpenTemplate()
    {
        var assembly = typeof(InventoryWorkbook).Assembly;
        return assembly.GetManifestResourceStream(TemplateResourceName)
               ?? throw new InvalidOperationException("Le gabarit d'inventaire est introuvable.");
    }

    /// <summary>Writes the sheet over the embedded template.</summary>
    public static byte[] Write(InventorySheetDto sheet)
    {
        using var template = OpenTemplate();
        return Write(template, sheet);
    }

    /// <summary>Fills the template with the prefilled list. Every cell above the table is kept.</summary>
    public static byte[] Write(Stream template, InventorySheetDto sheet)
    {
        using var output = new MemoryStream();
        template.CopyTo(output);

        using (var document = SpreadsheetDocument.Open(output, isEditable: true))
        {
            var workbookPart = document.WorkbookPart ?? throw Invalid();
            var (worksheetPart, table) = FindTable(workbookPart) ?? throw Invalid();
            var tableDefinition = table.Table;
            var (firstColumn, headerRow, lastColumn) = ParseRange(
                tableDefinition.Reference?.Value ?? throw Invalid());

            var columns = tableDefinition.TableColumns?.Elements<TableColumn>().ToList()
                          ?? new List<TableColumn>();
            var roles = columns
                .Select((column, index) => (Role: RoleOf(column.Name?.Value), Index: firstColumn + index,
                    Name: column.Name?.Value ?? string.Empty))
                .ToList();

            var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>() ?? throw Invalid();
            var firstDataRow = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value == headerRow + 1);
            var stylesByColumn = firstDataRow?
                .Elements<Cell>()
                .Where(c => c.CellReference?.Value is not null && c.StyleIndex is not null)
                .ToDictionary(c => SpreadsheetCells.ColumnIndex(c.CellReference!.Value!), c => c.StyleIndex!.Value)
                                 ?? new Dictionary<int, uint>();

            // Every row below the header is removed before the lines are written; the styles of
            // the first data row are reused for the new rows.
            foreach (var row in sheetData.Elements<Row>().Where(r => r.RowIndex?.Value > headerRow).ToList())
            {
                row.Remove();
            }

            // The ecart column becomes a calculated column of the table: counted minus stock.
            string? differenceFormula = null;
            var stock = roles.FirstOrDefault(c => c.Role == Column.Stock);
            var counted = roles.FirstOrDefault(c => c.Role == Column.Counted);
            if (stock.Role != default && counted.Role != default)
            {
                // Special characters of the column names are escaped by EscapeColumn.
                differenceFormula =
                    $"{tableDefinition.Name}[[#This Row],[{EscapeColumn(counted.Name)}]]-{tableDefinition.Name}[[#This Row],[{EscapeColumn(stock.Name)}]]";
                foreach (var column in columns.Where(c => RoleOf(c.Name?.Value) == Column.Difference))
                {
                    column.CalculatedColumnFormula = new CalculatedColumnFormula(differenceFormula);
                }
            }

            // An empty list still gets one blank row so that the table keeps a data row.
            var rowIndex = headerRow;
            foreach (var line in sheet.Lines.Count == 0 ? [null] : sheet.Lines)
            {
                rowIndex++;
                var row = new Row { RowIndex = rowIndex };
                foreach (var (role, index, _) in roles)
                {
                    var cell = new Cell { CellReference = $"{SpreadsheetCells.ColumnName(index)}{rowIndex}" };
                    if (stylesByColumn.TryGetValue(index, out var style))
                    {
                        cell.StyleIndex = style;
                    }

                    if (line is null)
                    {
                        row.Append(cell);
                        continue;
                    }

                    switch (role)
                    {
                        case Column.Code:
                            SetText(cell, line.Code);
                            break;
                        case Column.Designation:
                            SetText(cell, line.Designation);
                            break;
                        case Column.Family:
                            SetText(cell, line.Family);
                            break;
                        case Column.Stock:
                            cell.DataType = CellValues.Number;
                            cell.CellValue = new CellValue(line.OnHandQuantity);
                            break;
                        case Column.Difference when differenceFormula is not null:
                            cell.CellFormula = new CellFormula(differenceFormula);
                            break;
                    }

                    row.Append(cell);
                }

                sheetData.Append(row);
            }

            tableDefinition.Reference = $"{SpreadsheetCells.ColumnName(firstColumn)}{headerRow}:{SpreadsheetCells.ColumnName(lastColumn)}{rowIndex}";
            if (tableDefinition.AutoFilter is not null)
            {
                tableDefinition.AutoFilter.Reference = tableDefinition.Reference;
            }

            var worksheetDimension = worksheetPart.Worksheet.GetFirstChild<SheetDimension>();
            var dimensionReference = worksheetDimension?.Reference;
            if (dimensionReference?.Value is { } dimension)
            {
                var (dimensionFirst, dimensionTop, dimensionLast) = ParseRange(dimension);
                worksheetDimension!.Reference =
                    $"{SpreadsheetCells.ColumnName(dimensionFirst)}{dimensionTop}:" +
                    $"{SpreadsheetCells.ColumnName(Math.Max(dimensionLast, lastColumn))}{rowIndex}";
            }

            // The export date is written as a serial number in the cell right of the
            // "date de tirage" label above the table.
            var strings = SpreadsheetCells.SharedStrings(workbookPart);
            var dateLabel = worksheetPart.Worksheet.GetFirstChild<SheetData>()?
                .Elements<Row>()
                .Where(r => r.RowIndex?.Value < headerRow)
                .SelectMany(r => r.Elements<Cell>())
                .FirstOrDefault(c => SpreadsheetCells.Normalize(SpreadsheetCells.Text(c, strings)) == DateLabel
                                     && c.CellReference?.Value is not null);
            if (dateLabel?.Parent is Row dateRow)
            {
                var dateCell = GetOrCreateCell(dateRow,
                    SpreadsheetCells.ColumnIndex(dateLabel.CellReference!.Value!) + 1);
                dateCell.DataType = CellValues.Number;
                dateCell.CellValue = new CellValue(sheet.GeneratedAt.ToOADate());

                // The first column of the same row names the warehouse: "Entrepôt : code - nom".
                var titleCell = GetOrCreateCell(dateRow, firstColumn);
                titleCell.StyleIndex = 0U;
                SetText(titleCell, $"Entrepôt : {sheet.WarehouseCode} - {sheet.WarehouseName}");
            }

            // The sheet holding the table is renamed "Inventaire".
            var workbook = document.WorkbookPart!.Workbook;
            var sheetId = workbookPart.GetIdOfPart(worksheetPart);
            var inventorySheet = workbook.Sheets?.Elements<Sheet>()
                .FirstOrDefault(s => s.Id?.Value == sheetId);
            if (inventorySheet is not null)
            {
                inventorySheet.Name = "Inventaire";
            }

            SetDefinedName(workbook, WarehouseName, $"\"{sheet.WarehouseId}\"");
            SetDefinedName(workbook, GeneratedAtName, sheet.GeneratedAt.ToOADate().ToString(CultureInfo.InvariantCulture));

            // Formula cells bear no cached results, so the package is marked for full
            // recalculation on load and the calc chain is recreated by Excel.
            var calculationChain = workbookPart.CalculationChainPart;
            if (calculationChain is not null)
            {
                workbookPart.DeletePart(calculationChain);
            }

            (workbook.CalculationProperties ??= new CalculationProperties()).FullCalculationOnLoad = true;
        }

        return output.ToArray();
    }

    /// <summary>
    /// Reads a filled file back. Columns are identified by their header (Code, Counted,
    /// Observation), never by position, and the data starts at the first row after the header.
    /// </summary>
    public static InventoryFile Read(Stream input)
    {
        using var document = SpreadsheetDocument.Open(input, isEditable: false);
        var workbookPart = document.WorkbookPart ?? throw Invalid();
        var strings = SpreadsheetCells.SharedStrings(workbookPart);

        foreach (var sheet in workbookPart.Workbook?.Sheets?.Elements<Sheet>() ?? Enumerable.Empty<Sheet>())
        {
            if (sheet.Id?.Value is not { } id ||
                workbookPart.GetPartById(id) is not WorksheetPart worksheetPart) continue;

            var rows = worksheetPart.Worksheet?.GetFirstChild<SheetData>()?.Elements<Row>().ToList()
                       ?? new List<Row>();
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var cells = SpreadsheetCells.Cells(rows[rowIndex])
                    .Select(c => (Column: c.Item1, Role: RoleOf(SpreadsheetCells.Text(c.Item2, strings))))
                    .Where(c => c.Role != Column.None)
                    .GroupBy(c => c.Role)
                    .ToDictionary(g => g.Key, g => g.First().Column);

                if (!cells.ContainsKey(Column.Code) || !cells.ContainsKey(Column.Counted))
                {
                    continue;
                }

                var lines = new List<InventoryFileLine>();
                foreach (var row in rows.Skip(rowIndex + 1))
                {
                    var rowCells = SpreadsheetCells.Cells(row)
                        .GroupBy(c => c.Item1)
                        .ToDictionary(g => g.Key, g => g.First().Item2);

                    string Cell(Column role)
                    {
                        var cell = FindCell(role, cells, rowCells);
                        if (cell is null)
                        {
                            return string.Empty;
                        }

                        return SpreadsheetCells.Text(cell, strings).Trim();
                    }

                    var code = Cell(Column.Code);
                    var counted = Cell(Column.Counted);
                    if (code.Length == 0 && counted.Length == 0)
                    {
                        continue;
                    }

                    var designation = Cell(Column.Designation);
                    var observation = Cell(Column.Observation);
                    lines.Add(new InventoryFileLine(
                        (int)(row.RowIndex?.Value ?? 0U),
                        code,
                        designation.Length == 0 ? null : designation,
                        SpreadsheetCells.Number(FindCell(Column.Stock, cells, rowCells), Cell(Column.Stock)),
                        counted,
                        SpreadsheetCells.Number(FindCell(Column.Counted, cells, rowCells), counted),
                        observation.Length == 0 ? null : observation));
                }

                var definedNames = workbookPart.Workbook.DefinedNames?
                    .Elements<DefinedName>().ToList() ?? new List<DefinedName>();
                var warehouseId = definedNames.FirstOrDefault(n => n.Name?.Value == WarehouseName)?.Text
                    .Trim().Trim('"');
                var generatedAtText = definedNames.FirstOrDefault(n => n.Name?.Value == GeneratedAtName)?.Text.Trim();
                return new InventoryFile(
                    Guid.TryParse(warehouseId, out var guid) ? guid : null,
                    double.TryParse(generatedAtText, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial)
                        ? DateTime.FromOADate(serial) : null,
                    lines);
            }
        }

        throw new InvalidDataException(
            "Le fichier ne contient pas le tableau d'inventaire (colonnes « Référence de l'article » et « Qtés relevées »).");
    }

    private static InvalidDataException Invalid() =>
        new("Le gabarit d'inventaire n'est pas valide : le tableau des articles est introuvable.");

    private static (WorksheetPart Worksheet, TableDefinitionPart Table)? FindTable(WorkbookPart workbookPart)
    {
        foreach (var worksheetPart in workbookPart.WorksheetParts)
        {
            foreach (var tablePart in worksheetPart.TableDefinitionParts)
            {
                var roles = tablePart.Table?.TableColumns?.Elements<TableColumn>()
                    .Select(c => RoleOf(c.Name?.Value)).ToList() ?? new List<Column>();
                if (roles.Contains(Column.Code) && roles.Contains(Column.Counted))
                {
                    return (worksheetPart, tablePart);
                }
            }
        }

        return null;
    }

    private static Column RoleOf(string? header)
    {
        var normalized = SpreadsheetCells.Normalize(header);
        return normalized switch
        {
            _ when normalized.StartsWith("reference") => Column.Code,
            _ when normalized.StartsWith("designation") => Column.Designation,
            "famille" => Column.Family,
            _ when normalized.StartsWith("qtes en stock") => Column.Stock,
            _ when normalized.StartsWith("qtes relevees") => Column.Counted,
            "ecart" => Column.Difference,
            _ when normalized.StartsWith("observation") => Column.Observation,
            _ => Column.None
        };
    }

    private static Cell GetOrCreateCell(Row row, int columnIndex)
    {
        var reference = $"{SpreadsheetCells.ColumnName(columnIndex)}{row.RowIndex?.Value}";
        var existing = row.Elements<Cell>()
            .FirstOrDefault(c => c.CellReference?.Value is { } cellReference &&
                                 SpreadsheetCells.ColumnIndex(cellReference) >= columnIndex);
        if (existing is not null &&
            SpreadsheetCells.ColumnIndex(existing.CellReference!.Value!) == columnIndex)
        {
            return existing;
        }

        var cell = new Cell { CellReference = reference };
        if (existing is null)
        {
            row.Append(cell);
        }
        else
        {
            row.InsertBefore(cell, existing);
        }

        return cell;
    }

    private static void SetText(Cell cell, string? text)
    {
        cell.CellValue = null;
        cell.CellFormula = null;
        cell.DataType = CellValues.InlineString;
        cell.InlineString = new InlineString(new Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve });
    }

    private static void SetDefinedName(Spreadsheet.Workbook workbook, string name, string value)
    {
        var definedNames = workbook.DefinedNames;
        if (definedNames is null)
        {
            definedNames = new DefinedNames();
            // CT_Workbook order is fixed: sheets, then definedNames, externalReferences,
            // calcPr, customWorkbookViews…
            if (workbook.Sheets is not null)
            {
                workbook.InsertAfter(definedNames, workbook.Sheets);
            }
            else
            {
                workbook.Append(definedNames);
            }
        }

        foreach (var existing in definedNames.Elements<DefinedName>()
                     .Where(n => n.Name?.Value == name).ToList())
        {
            existing.Remove();
        }

        definedNames.Append(new DefinedName(value) { Name = name, Hidden = true });
    }

    /// <summary>
    /// Escapes a column name for a structured reference: each of the characters #, ', [ and ]
    /// is prefixed with an apostrophe.
    /// </summary>
    private static string EscapeColumn(string name) =>
        string.Concat(name.Select(c => c is '#' or '\'' or '[' or ']' ? $"'{c}" : c.ToString()));

    private static (int First, uint Top, int Last) ParseRange(string range)
    {
        var parts = range.Split(':');
        var (firstColumn, firstRow) = ParseReference(parts[0]);
        var (lastColumn, _) = ParseReference(parts.Length > 1 ? parts[1] : parts[0]);
        return (firstColumn, firstRow, lastColumn);
    }

    private static (int Column, uint Row) ParseReference(string reference)
    {
        reference = reference.Replace("$", string.Empty);
        var letters = new string(reference.TakeWhile(char.IsLetter).ToArray());
        return (SpreadsheetCells.ColumnIndex(letters), uint.TryParse(reference[letters.Length..], out var row) ? row : 0U);
    }

    private static Cell? FindCell(Column role, Dictionary<Column, int> header, Dictionary<int, Cell> rowCells) =>
        header.TryGetValue(role, out var column) && rowCells.TryGetValue(column, out var cell) ? cell : null;

    private enum Column { None, Code, Designation, Family, Stock, Counted, Difference, Observation }
}
