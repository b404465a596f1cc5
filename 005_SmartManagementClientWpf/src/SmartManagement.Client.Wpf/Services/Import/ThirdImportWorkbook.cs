/*
 * Supplies the embedded third-party import template and parses a filled-in copy into a
 * ThirdImportFile. Read scans each worksheet row by row for a header row and maps recognised
 * headers to Column roles through RoleOf. It then turns each following row into a
 * ThirdImportFileLine through ReadRow, dropping blank rows. Header text is passed through
 * SpreadsheetCells.Normalize and matched by prefix or short form. Only the first qualifying table
 * in sheet order is read.
 */
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SmartManagement.Application.Commands;
using SmartManagement.Client.Wpf.Services.Spreadsheets;

namespace SmartManagement.Client.Wpf.Services.Import;

/// <summary>Gabarit d'import des tiers : ressource incorporée et lecture du
/// classeur rempli. Le repérage des colonnes est tolérant (casse, accents,
/// abréviations).</summary>
public static class ThirdImportWorkbook
{
    /// <summary>
    /// Manifest name of the embedded resource. If it does not match, GetManifestResourceStream
    /// returns null and OpenTemplate throws.
    /// </summary>
    public const string TemplateResourceName = "Gabarits.fl_tier_import.xlsx";

    /// <summary>Ouvre le flux du gabarit embarqué (dispose par l'appelant).</summary>
    public static Stream OpenTemplate() =>
        typeof(ThirdImportWorkbook).Assembly.GetManifestResourceStream(TemplateResourceName)
        ?? throw new InvalidOperationException("Le gabarit d'import des tiers est introuvable.");

    /// <summary>Contenu du gabarit pour la boîte de dialogue Windows.</summary>
    public static byte[] Template()
    {
        // The resource stream is copied into memory and disposed here, so the caller only handles
        // a byte array.
        using var source = OpenTemplate();
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        return buffer.ToArray();
    }

    public static ThirdImportFile Read(Stream input)
    {
        // The package is opened read-only (false).
        using var document = SpreadsheetDocument.Open(input, false);
        var workbookPart = document.WorkbookPart ?? throw Invalid();
        // Shared strings are loaded once and passed to every cell read, so shared-string cells
        // resolve to their text.
        var strings = SpreadsheetCells.SharedStrings(workbookPart);
        foreach (var sheet in workbookPart.Workbook?.Sheets?.Elements<Sheet>() ?? [])
        {
            // Sheets with no relationship id, or whose part is not a worksheet, are skipped.
            if (sheet.Id?.Value is not { } relationshipId
                || workbookPart.GetPartById(relationshipId) is not WorksheetPart worksheetPart) continue;
            var rows = worksheetPart.Worksheet?.GetFirstChild<SheetData>()
                ?.Elements<Row>().ToList() ?? [];
            for (var index = 0; index < rows.Count; index++)
            {
                // Each cell's text is mapped to a role. Unknown headers drop out, and a repeated
                // role keeps its first column. Example: "Numéro", "Nom", "Ville", "Remarque" give
                // Number, Name and City, with Remarque ignored.
                var header = rows[index].Cells().Select(cell => (cell.Index, Header: RoleOf(cell.Cell.Text(strings))))
                    .Where(cell => cell.Header != Column.None)
                    .GroupBy(cell => cell.Header)
                    .ToDictionary(group => group.Key, group => group.First().Index);
                // A row counts as the header only if it has a Name column and at least three
                // roles, so title rows above the table are passed over. A row with just "Nom" and
                // "Ville" has two roles and is skipped.
                if (!header.ContainsKey(Column.Name) || header.Count < 3) continue;
                // Every row after the header, to the end of the sheet, is read. ReadRow returns
                // null for blank rows, and OfType drops those.
                var lines = rows.Skip(index + 1)
                    .Select(row => ReadRow(row, header, strings))
                    .OfType<ThirdImportFileLine>().ToList();
                // Returns at the first header found, so later rows and sheets are never inspected.
                return new ThirdImportFile(lines);
            }
        }
        // Reached when no sheet has a qualifying header row, including when the workbook has no
        // sheets.
        throw new InvalidDataException(
            "Le fichier ne contient pas le tableau des tiers du gabarit (colonnes « Numéro », « Nom / Raison sociale »…).");
    }

    private static ThirdImportFileLine? ReadRow(
        Row row,
        IReadOnlyDictionary<Column, int> header,
        string[] strings)
    {
        // Cells are keyed by the column position Cells() reports. A duplicate position keeps the
        // first cell.
        var cells = row.Cells().GroupBy(cell => cell.Index)
            .ToDictionary(group => group.Key, group => group.First().Cell);
        string? Text(Column role)
        {
            if (!header.TryGetValue(role, out var column) || !cells.TryGetValue(column, out var cell)) return null;
            // Code-like columns (number, phones, tax and register identifiers, RIB, CNSS) are read
            // through CodeText. All others use Text and are trimmed.
            var value = role is Column.Number or Column.Phone or Column.Fax or Column.Ice or Column.TaxIdentifier
                or Column.TradeRegister or Column.PatentNumber or Column.Mobile or Column.Rib or Column.Cnss
                ? cell.CodeText(strings)
                : cell.Text(strings).Trim();
            // Empty text becomes null, so a blank cell and a missing cell look the same to the
            // caller.
            return value.Length == 0 ? null : value;
        }
        // Ligne entièrement vide : on l'ignore.
        if (header.Keys.All(role => Text(role) is null)) return null;
        // A parse problem is recorded here and the line is still returned with its errors, instead
        // of aborting the whole file.
        var errors = new List<string>();
        decimal? guaranteedCredit = null;
        if (Text(Column.GuaranteedCredit) is { } credit)
        {
            // Text returned non-null, so both lookups find the cell. Number receives that cell and
            // its text. A null result adds an error and leaves guaranteedCredit null.
            var amount = cells.GetValueOrDefault(header.GetValueOrDefault(Column.GuaranteedCredit))
                .Number(credit);
            if (amount is null) errors.Add($"Plafond d'encours : « {credit} » n'est pas un nombre.");
            else guaranteedCredit = amount;
        }
        // The row number comes from RowIndex, or 0 when the row has none. Arguments are
        // positional, so their order must follow the ThirdImportLine constructor.
        return new ThirdImportFileLine(
            new ThirdImportLine(
                (int)(row.RowIndex?.Value ?? 0u),
                Text(Column.Number),
                Text(Column.Name),
                Text(Column.LegalStatus),
                Text(Column.Family),
                Text(Column.Phone),
                Text(Column.Fax),
                Text(Column.Email),
                Text(Column.Ice),
                Text(Column.TaxIdentifier),
                Text(Column.AddressLine1),
                Text(Column.AddressLine2),
                Text(Column.ZipCode),
                Text(Column.City),
                Text(Column.Country),
                Text(Column.Parent),
                Text(Column.Commercial),
                Text(Column.TradeRegister),
                Text(Column.PatentNumber),
                Text(Column.Mobile),
                guaranteedCredit,
                Text(Column.Rib),
                Text(Column.PaymentTerm),
                Text(Column.Cnss)),
            errors);
    }

    /// <summary>
    /// Used when the package has no workbook part.
    /// </summary>
    private static InvalidDataException Invalid() => new("Le fichier n'est pas un classeur Excel valide.");

    /// <summary>
    /// The arms are tested top to bottom, so order settles overlaps. "portable" reaches Mobile
    /// because that arm comes before the "tel" one. "code postal" passes the Number arm, which only
    /// takes exact "code…" forms, and reaches ZipCode. An exact "adresse" gives AddressLine1,
    /// "adresse 2" gives AddressLine2, and "tp" gives PatentNumber.
    /// </summary>
    private static Column RoleOf(string header)
    {
        var value = SpreadsheetCells.Normalize(header);
        return value switch
        {
            _ when value.StartsWith("numero") || value is "code" or "num" or "code client" or "code fournisseur"
                or "code tiers" => Column.Number,
            _ when value.StartsWith("nom") || value.StartsWith("raison sociale") || value.StartsWith("designation")
                => Column.Name,
            _ when value.StartsWith("statut juridique") || value.StartsWith("forme juridique") => Column.LegalStatus,
            _ when value.StartsWith("famille") => Column.Family,
            _ when value.StartsWith("mobile") || value.StartsWith("gsm") || value.StartsWith("portable")
                => Column.Mobile,
            _ when value.StartsWith("tel") || value.StartsWith("telephone") => Column.Phone,
            _ when value.StartsWith("fax") => Column.Fax,
            _ when value.StartsWith("email") || value.StartsWith("e-mail") || value.StartsWith("courriel")
                => Column.Email,
            _ when value.StartsWith("identifiant commun") || value is "ice" => Column.Ice,
            _ when value.StartsWith("identifiant fiscal") || value.StartsWith("identifiant fiscale")
                || value is "if" or "id fiscal" => Column.TaxIdentifier,
            _ when value.StartsWith("adresse ligne 1") || value.StartsWith("adresse 1") || value == "adresse"
                => Column.AddressLine1,
            _ when value.StartsWith("adresse ligne 2") || value.StartsWith("adresse 2") => Column.AddressLine2,
            _ when value.StartsWith("code postal") => Column.ZipCode,
            _ when value.StartsWith("ville") => Column.City,
            _ when value.StartsWith("pays") => Column.Country,
            _ when value.StartsWith("parent") => Column.Parent,
            _ when value.StartsWith("commercial") => Column.Commercial,
            _ when value is "rc" || value.StartsWith("registre du commerce")
                || value.StartsWith("registre de commerce") => Column.TradeRegister,
            _ when value is "tp" || value is "patente" || value.StartsWith("taxe professionnelle")
                || value.StartsWith("patente") => Column.PatentNumber,
            _ when value.StartsWith("cnss") => Column.Cnss,
            _ when value.StartsWith("plafond") || value.StartsWith("credit garanti")
                || value.StartsWith("encours") => Column.GuaranteedCredit,
            _ when value.StartsWith("rib") => Column.Rib,
            _ when value.StartsWith("condition de paiement") || value.StartsWith("conditions de paiement")
                || value.StartsWith("condition de reglement") || value.StartsWith("conditions de reglement")
                || value.StartsWith("delai de paiement") => Column.PaymentTerm,
            _ => Column.None,
        };
    }

    /// <summary>
    /// None marks an unrecognised header. Read filters it out, so it never becomes a key in the
    /// header map.
    /// </summary>
    private enum Column
    {
        None, Number, Name, LegalStatus, Family, Phone, Fax, Email, Ice, TaxIdentifier, AddressLine1, AddressLine2,
        ZipCode, City, Country, Parent, Commercial, TradeRegister, PatentNumber, Mobile, GuaranteedCredit, Rib,
        PaymentTerm, Cnss,
    }
}
