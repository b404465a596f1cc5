/*
 * Reads a product import spreadsheet into import lines, and serves the blank template embedded in
 * the assembly. Read walks the workbook's worksheets in order. It takes the first row whose
 * headers map to at least three known columns, one of them the designation, and passes every later
 * row to ReadRow. RoleOf turns each header text into a Column, and ReadRow uses that
 * column-to-position map to pull each field out of a data row. A numeric field that fails to parse
 * is left null and adds a message to the line's error list; it does not stop the import.
 */
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SmartManagement.Application.Commands;
using SmartManagement.Client.Wpf.Services.Spreadsheets;

namespace SmartManagement.Client.Wpf.Services.Import;

public static class ProductImportWorkbook
{
    /// <summary>
    /// Manifest resource name of the embedded template; OpenTemplate and Template only work while
    /// it matches the embedded file's resource name.
    /// </summary>
    public const string TemplateResourceName = "Gabarits.fl_article_import.xlsx";

    /// <summary>
    /// Throws instead of returning null when the resource is absent, so callers always get a
    /// stream, which they must dispose.
    /// </summary>
    public static Stream OpenTemplate() =>
        typeof(ProductImportWorkbook).Assembly.GetManifestResourceStream(TemplateResourceName)
        ?? throw new InvalidOperationException("Le gabarit d'import des articles est introuvable.");

    /// <summary>
    /// Buffers the whole template in memory, so the resource stream can be disposed before the
    /// bytes are returned.
    /// </summary>
    public static byte[] Template()
    {
        using var source = OpenTemplate();
        using var copy = new MemoryStream();
        source.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Opens the package read-only, so the input stream is never written to. Throws
    /// InvalidDataException when there is no workbook part or when no sheet holds a recognisable
    /// header row.
    /// </summary>
    public static ProductImportFile Read(Stream input)
    {
        using var book = SpreadsheetDocument.Open(input, false);
        var workbook = book.WorkbookPart ?? throw Invalid();
        var strings = SpreadsheetCells.SharedStrings(workbook);

        foreach (var sheet in workbook.Workbook?.Sheets?.Elements<Sheet>() ?? [])
        {
            // A sheet whose relationship id is missing, or does not resolve to a worksheet part,
            // is skipped rather than failing the read.
            if (sheet.Id?.Value is not { } relationship
                || workbook.GetPartById(relationship) is not WorksheetPart part)
            {
                continue;
            }

            var rows = part.Worksheet?.GetFirstChild<SheetData>()?.Elements<Row>().ToList() ?? [];
            for (var index = 0; index < rows.Count; index++)
            {
                // Maps each recognised role to the column key of its header cell. When two cells
                // give the same role, the first one in the row wins and later ones are ignored.
                var header = rows[index].Cells()
                    .Select(c => (c.Item1, Role: RoleOf(SpreadsheetCells.Text(c.Item2, strings))))
                    .Where(c => c.Role != Column.None)
                    .GroupBy(c => c.Role)
                    .ToDictionary(g => g.Key, g => g.First().Item1);

                // A row counts as the header only if it has a designation column and at least
                // three distinct roles. For example, a title row holding just « Référence » and «
                // Désignation » gives two roles, so it is skipped and scanning moves to the next
                // row.
                if (!header.ContainsKey(Column.Designation) || header.Count < 3)
                {
                    continue;
                }

                // Every row after the header is passed to ReadRow. Blank rows come back null and
                // OfType drops them, so only rows with data become lines.
                return new ProductImportFile(
                    rows.Skip(index + 1)
                        .Select(row => ReadRow(row, header, strings))
                        .OfType<ProductImportFileLine>()
                        .ToList());
            }
        }

        throw new InvalidDataException(
            "Le fichier ne contient pas le tableau des articles du gabarit (colonnes « Référence », « Désignation », « Famille »…).");
    }

    private static ProductImportFileLine? ReadRow(
        Row row, IReadOnlyDictionary<Column, int> header, string[] strings)
    {
        // Keyed by the same column key as the header map; duplicate keys keep the first cell.
        var cells = row.Cells()
            .GroupBy(c => c.Item1)
            .ToDictionary(g => g.Key, g => g.First().Item2);
        Cell? Cell(Column role) => header.TryGetValue(role, out var i) && cells.TryGetValue(i, out var cell) ? cell : null;
        // Empty text becomes null, so an empty cell and a missing cell read the same.
        string? Text(Column role) => Cell(role) is { } cell ? SpreadsheetCells.CodeText(cell, strings) is { Length: > 0 } value ? value : null : null;
        bool Blank(Column role) => Text(role) is null;
        var errors = new List<string>();
        // Returns null and records a message in errors when the text is not a number. Labels must
        // hold an entry for every role passed here, or the lookup throws. For example, « abc »
        // under Prix d'achat yields « Prix d'achat : « abc » n'est pas un nombre. ».
        decimal? Number(Column role)
        {
            if (Text(role) is not { } text)
            {
                return null;
            }

            var value = SpreadsheetCells.Number(Cell(role), text);
            if (value is null)
            {
                errors.Add(Labels[role] + " : « " + text + " » n'est pas un nombre.");
            }

            return value;
        }

        // Only columns found in the header are checked, so text in unrecognised columns does not
        // keep an otherwise empty row.
        if (header.Keys.All(Blank))
        {
            return null;
        }

        // The Number calls run while the line is being built, so errors is complete before it is
        // wrapped below. RowNumber is the sheet's own row index, or 0 when the row has none.
        var line = new ProductImportLine(
            RowNumber: (int)(row.RowIndex?.Value ?? 0),
            Reference: Text(Column.Reference),
            Designation: Text(Column.Designation),
            Family: Text(Column.Family),
            Type: Text(Column.Type),
            Customer: Text(Column.Customer),
            BarCode: Text(Column.BarCode),
            StockManagement: Text(Column.StockManagement),
            BuyingPrice: Number(Column.BuyingPrice),
            SellingPrice: Number(Column.SellingPrice),
            VatRate: Number(Column.Vat),
            Stock: Number(Column.Stock),
            MinimumStock: Number(Column.MinimumStock),
            MaximumStock: Number(Column.MaximumStock),
            Warehouse: Text(Column.Warehouse),
            PurchaseAccount: Text(Column.PurchaseAccount),
            SalesAccount: Text(Column.SalesAccount),
            Unit: Text(Column.Unit),
            Packaging: Text(Column.Packaging),
            PackagingQuantity: Number(Column.PackagingQuantity),
            Code: Text(Column.Code));

        return new ProductImportFileLine(line, errors);
    }

    private static InvalidDataException Invalid() => new("Le fichier n'est pas un classeur Excel valide.");

    /// <summary>
    /// Display names for the numeric columns only, used in Number's error messages.
    /// </summary>
    private static readonly Dictionary<Column, string> Labels = new()
    {
        [Column.BuyingPrice] = "Prix d'achat",
        [Column.SellingPrice] = "Prix de vente",
        [Column.Vat] = "TVA",
        [Column.Stock] = "Stock",
        [Column.MinimumStock] = "Min Stock",
        [Column.MaximumStock] = "Max Stock",
        [Column.PackagingQuantity] = "Qte/unité"
    };

    /// <summary>
    /// None marks a header that matched no pattern; such headers are filtered out before the header
    /// map is built.
    /// </summary>
    private enum Column
    {
        None,
        Code,
        Reference,
        Designation,
        Family,
        Type,
        Customer,
        BarCode,
        StockManagement,
        BuyingPrice,
        SellingPrice,
        Vat,
        Stock,
        MinimumStock,
        MaximumStock,
        Warehouse,
        PurchaseAccount,
        SalesAccount,
        Unit,
        Packaging,
        PackagingQuantity
    }

    /// <summary>
    /// Arms are tried in order against Normalize's output, and the order matters where prefixes
    /// overlap. An exact « code » gives Code, while « code barre » falls through to BarCode. «
    /// stock min » reaches MinimumStock because Stock accepts only exact names. Unknown headers
    /// give None.
    /// </summary>
    private static Column RoleOf(string header)
    {
        var normalized = SpreadsheetCells.Normalize(header);
        return normalized switch
        {
            "code" or "code article" or "code produit" or "code de l'article" => Column.Code,
            _ when normalized.StartsWith("reference") || normalized == "ref" => Column.Reference,
            _ when normalized.StartsWith("designation") || normalized == "libelle" => Column.Designation,
            _ when normalized.StartsWith("famille") => Column.Family,
            _ when normalized is "type" or "categorie" || normalized.StartsWith("type d") => Column.Type,
            _ when normalized.StartsWith("client") => Column.Customer,
            _ when normalized.StartsWith("code-barre") || normalized.StartsWith("code barre") || normalized.StartsWith("code a barre") || normalized.StartsWith("ean") => Column.BarCode,
            _ when normalized.StartsWith("gestion de stock") || normalized.StartsWith("gestion du stock") || normalized.StartsWith("stocke") || normalized.StartsWith("stockable") => Column.StockManagement,
            _ when normalized.StartsWith("prix d'achat") || normalized.StartsWith("prix achat") => Column.BuyingPrice,
            _ when normalized.StartsWith("prix de vente") || normalized.StartsWith("prix vente") => Column.SellingPrice,
            _ when normalized.StartsWith("tva") || normalized.StartsWith("taux de tva") => Column.Vat,
            _ when normalized.StartsWith("min") || normalized.StartsWith("stock min") => Column.MinimumStock,
            _ when normalized.StartsWith("max") || normalized.StartsWith("stock max") => Column.MaximumStock,
            _ when normalized is "stock" or "stock initial" or "quantite" or "qte en stock" or "qtes en stock" => Column.Stock,
            _ when normalized.StartsWith("entrepot") || normalized.StartsWith("depot") => Column.Warehouse,
            _ when normalized.StartsWith("compte achat") || normalized.StartsWith("compte d'achat") || normalized.StartsWith("compte des achats") => Column.PurchaseAccount,
            _ when normalized.StartsWith("compte vente") || normalized.StartsWith("compte de vente") || normalized.StartsWith("compte des ventes") => Column.SalesAccount,
            _ when normalized is "unite" or "unite de mesure" || normalized.StartsWith("unite de vente") || normalized.StartsWith("unite de stock") => Column.Unit,
            _ when normalized.StartsWith("conditionnement") => Column.Packaging,
            _ when normalized.StartsWith("qte/") || normalized.StartsWith("qte par") || normalized.StartsWith("quantite par") => Column.PackagingQuantity,
            _ => Column.None
        };
    }
}
