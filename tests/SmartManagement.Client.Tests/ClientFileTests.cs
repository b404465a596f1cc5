/*
 * Exercises the client's file helpers on workbooks, CSV, zipped XML, mail settings and print
 * templates that the tests build themselves, several of them in a local client from
 * OpenLocalAsync. Fill writes test values into an OpenXml workbook held in memory, and Cells reads
 * a workbook back as text. This lets an import or export round trip run without any file on disk.
 * The import tests pass only the valid lines of the parsed workbooks to the product, third or
 * stock services, and then check what those services stored. The mail test works on the real
 * settings file of the workstation and restores it afterwards.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Mitenia.Sdk.Reporting;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Accounting;
using SmartManagement.Client.Wpf.Services.Import;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Inventory;
using SmartManagement.Client.Wpf.Services.Mail;
using SmartManagement.Client.Wpf.Services.Printing;
using SmartManagement.Client.Wpf.Services.Spreadsheets;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Tests;

/// <summary>The client's file jobs on files the tests make: import workbooks, inventory, exports, mail settings, print data.</summary>
public class ClientFileTests
{
    /// <summary>A local client signed in, with a company of its own (legal mentions filled in) open and a 20 % VAT rate.</summary>
    internal static async Task<ClientHarness> OpenLocalAsync()
    {
        // Only the local mode is used here, so the file helpers run against the in-memory
        // database.
        var client = await ClientHarness.StartAsync(ClientMode.Local);
        var workspace = client.Get<IWorkspaceService>();
        var company = await client.CreateCompanyAsync("Atlas Négoce");
        await client.Get<ICompanyService>().UpdateAsync(new UpdateCompanyCommand(company.Id, company.Name, null, company.IceNumber,
            "4521", "12345678", "34567890", null, null, null, null, company.Phone, null, company.Email, null, null));
        // The company is opened in the workspace only after its card has been updated.
        await workspace.OpenAsync(company.Id);
        // The 20 % rate saved here is the one that the import rows name in column K.
        await client.Get<IParametersService>().SaveItemAsync(new SaveReferenceDataItemCommand(null, "Vat", "TVA20", "TVA 20 %", 20m));
        return client;
    }

    /// <summary>Imports two stocked articles through the product import workbook, as the article list does.</summary>
    internal static async Task<ProductImportResultDto> ImportProductsAsync(ClientHarness client)
    {
        // Rows 4 and 5 are full article rows. Row 6 puts the text "deux" in column J and leaves
        // several columns empty, and it is expected to come back as the only invalid line.
        var book = Fill(ProductImportWorkbook.Template(),
            ("B4", "REF-A"), ("C4", "Stylo bleu"), ("D4", "Papeterie"), ("I4", 2), ("J4", 5), ("K4", 20), ("L4", 10),
            ("B5", "REF-B"), ("C5", "Cahier 96 pages"), ("D5", "Papeterie"), ("I5", 6), ("J5", 12.5), ("K5", 20), ("L5", 4),
            ("B6", "REF-C"), ("C6", "Gomme"), ("J6", "deux"));
        var file = ProductImportWorkbook.Read(new MemoryStream(book));

        // The invalid line is still returned by Read, flagged, beside the two valid ones.
        Assert.Equal(3, file.Lines.Count);
        var bad = Assert.Single(file.Lines, line => !line.IsValid);
        // RowNumber is the sheet row, which here is 6.
        Assert.Equal(6, bad.Line.RowNumber);
        Assert.Contains("Prix de vente", bad.Errors[0]);
        // Only the valid lines are sent, so the invalid row never reaches the product service.
        return await client.Get<IProductService>().ImportAsync(
            new ImportProductsCommand(file.Lines.Where(l => l.IsValid).Select(l => l.Line).ToList(), false, DateTime.Today));
    }

    [Fact]
    public async Task Product_import_workbook_creates_the_articles_with_their_stock()
    {
        var client = await OpenLocalAsync();

        var result = await ImportProductsAsync(client);

        Assert.True(result.Applied);
        // One stock entry per imported article is expected, since both valid rows carry a quantity
        // in column L.
        Assert.Equal((2, 2), (result.Created, result.StockEntries));
        var warehouse = (await client.Get<IParametersService>().GetWarehousesAsync()).Single(w => w.IsDefault);
        var sheet = await client.Get<IStockMovementService>().GetInventorySheetAsync(warehouse.Id);
        // The 10 on hand is the value written in L4 for the pen.
        Assert.Equal(10m, sheet.Lines.Single(l => l.Designation == "Stylo bleu").OnHandQuantity);
    }

    [Fact]
    public async Task Third_import_workbook_creates_the_customers()
    {
        var client = await OpenLocalAsync();
        // E4 is written as a number, and U4 is French-formatted text with a space for thousands
        // and a comma for decimals. U5 holds words where an amount is expected.
        var book = Fill(ThirdImportWorkbook.Template(),
            ("B4", "Librairie Al Qalam"), ("E4", 522334455), ("I4", "002345678000012"), ("Q4", "Casablanca"), ("U4", "15 000,50"),
            ("B5", "Papeterie du Centre"), ("U5", "beaucoup"));

        var file = ThirdImportWorkbook.Read(new MemoryStream(book));

        // The numeric phone cell is expected to be read back as text.
        Assert.Equal("522334455", file.Lines[0].Line.Phone);
        // "15 000,50" is expected to parse to 15000.50.
        Assert.Equal(15000.50m, file.Lines[0].Line.GuaranteedCredit);
        Assert.False(file.Lines[1].IsValid);
        var result = await client.Get<IThirdService>().ImportAsync(
            new ImportThirdsCommand(ThirdType.Customer, file.Lines.Where(l => l.IsValid).Select(l => l.Line).ToList()));
        // Only the first customer is valid, so one third is created.
        Assert.Equal((true, 1), (result.Applied, result.Created));
    }

    [Fact]
    public async Task Inventory_workbook_goes_out_and_comes_back_as_a_regularization()
    {
        var client = await OpenLocalAsync();
        await ImportProductsAsync(client);
        var stock = client.Get<IStockMovementService>();
        var warehouse = (await client.Get<IParametersService>().GetWarehousesAsync()).Single(w => w.IsDefault);
        var sheet = await stock.GetInventorySheetAsync(warehouse.Id);

        // Lines are written from row 5, under the template's headers; the counted column (E) is left to the user.
        var book = InventoryWorkbook.Write(sheet);
        // Each sheet line i gets a count of on-hand + 1 in cell E(5 + i), so the first line goes
        // to E5.
        var counted = sheet.Lines.Select((line, i) => ($"E{5 + i}", (object)(line.OnHandQuantity + 1))).ToArray();
        var file = InventoryWorkbook.Read(new MemoryStream(Fill(book, counted)));

        // The warehouse id is written into the workbook and read back, so the file itself tells
        // which warehouse it counts.
        Assert.Equal(warehouse.Id, file.WarehouseId);
        Assert.Equal(sheet.Lines.Select(l => l.Code), file.Lines.Select(l => l.Code));
        Assert.All(file.Lines, line => Assert.Equal(line.StockQuantity + 1, line.CountedQuantity));
        await stock.RegularizeAsync(new RegularizeStockCommand(warehouse.Id, DateTime.Today, "INV-1",
            file.Lines.Select(l => new StockCountLine(l.Code, l.CountedQuantity!.Value, l.Observation)).ToList()));
        var after = await stock.GetInventorySheetAsync(warehouse.Id);
        // After regularization, each on-hand quantity should equal the counted value from the
        // workbook.
        Assert.Equal(file.Lines.Select(l => l.CountedQuantity!.Value), after.Lines.Select(l => l.OnHandQuantity));
    }

    [Fact]
    public void Excel_list_export_writes_title_rows_and_totals_as_numbers()
    {
        // Etat supplies the title rows, Lignes the body rows and Totaux the totals row, under the
        // keys that the columns below map.
        var data = new Dictionary<string, object?>
        {
            ["Etat"] = new Dictionary<string, object?> { ["Titre"] = "Liste des pièces", ["Nombre"] = "2 pièces" },
            ["Lignes"] = new List<Dictionary<string, object?>>
            {
                new() { ["Numero"] = "FA-000001", ["Date"] = new DateOnly(2026, 3, 2), ["TotalHt"] = 100m },
                new() { ["Numero"] = "FA-000002", ["TotalHt"] = 250.5m },
            },
            ["Totaux"] = new Dictionary<string, object?> { ["TotalHt"] = 350.5m },
        };

        var book = ExcelExport.FromPrintData("Pièces", data,
        [
            ("Numero", new ExcelColumn("Numéro", ExcelFormat.Text, 14)),
            ("Date", new ExcelColumn("Date", ExcelFormat.Date, 10)),
            ("TotalHt", new ExcelColumn("Total HT", ExcelFormat.Amount, 12)),
        ]);

        // The expected layout is: title in A1, count in A2, headers on row 4, the two lines on
        // rows 5 and 6, and totals on row 7.
        var cells = Cells(book);
        Assert.Equal(("Liste des pièces", "2 pièces"), (cells["A1"], cells["A2"]));
        Assert.Equal(["Numéro", "Date", "Total HT"], new[] { cells["A4"], cells["B4"], cells["C4"] });
        // The date is written as the spreadsheet day serial 46083 for 2 March 2026, and amounts
        // are written as plain numbers.
        Assert.Equal(("FA-000001", "46083", "100"), (cells["A5"], cells["B5"], cells["C5"]));
        Assert.Equal(("Total", "350.5"), (cells["A7"], cells["C7"]));
    }

    [Fact]
    public void Accounting_csv_is_semicolon_separated_with_french_amounts()
    {
        // GetTempFileName creates an empty file that Write then fills.
        var path = Path.GetTempFileName();

        AccountingCsv.Write(path,
        [
            new AccountingEntryDto("VT", new DateOnly(2026, 3, 2), "FA-000001", "3421", "C-0001", "Vente \"comptoir\"; lot 2", 1234.5m, 0m),
            new AccountingEntryDto("VT", new DateOnly(2026, 3, 2), "FA-000001", "7111", "", "Vente", 0m, 1234.5m),
        ]);

        // The file is expected to start with the three-byte UTF-8 preamble.
        Assert.Equal(Encoding.UTF8.Preamble.ToArray(), File.ReadAllBytes(path)[..3]);
        // Fields are separated by semicolons. A field holding a quote or a semicolon is wrapped in
        // quotes with its inner quotes doubled. Dates are written day/month/year, amounts get a
        // decimal comma and two places, and zero amounts are left empty.
        Assert.Equal(
        [
            "Journal;Date;Pièce;Compte;Tiers;Libellé;Débit;Crédit",
            "VT;02/03/2026;FA-000001;3421;C-0001;\"Vente \"\"comptoir\"\"; lot 2\";1234,50;",
            "VT;02/03/2026;FA-000001;7111;;Vente;;1234,50",
        ], File.ReadAllLines(path));
    }

    [Fact]
    public void Vat_deduction_xml_is_zipped_under_the_file_name()
    {
        // A fresh GUID name keeps each run's zip apart.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        var statement = new VatDeductionStatementDto("12345678", 2026, 3, 1, 100m, new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31),
            [new VatDeductionLineDto(1, "F-77", "Fournitures", 1000m, 200m, 1200m, "87654321", "Papeterie Sud", "003456789000034",
                20m, 2, new DateOnly(2026, 3, 20), new DateOnly(2026, 3, 5))], []);

        VatDeductionXml.Save(statement, path);

        using var archive = ZipFile.OpenRead(path);
        var entry = Assert.Single(archive.Entries);
        // The single entry takes the zip's file name with an .xml extension.
        Assert.Equal(Path.ChangeExtension(Path.GetFileName(path), ".xml"), entry.Name);
        var root = XDocument.Load(entry.Open()).Root!;
        Assert.Equal(("12345678", "3"), (root.Element("identifiantFiscal")!.Value, root.Element("periode")!.Value));
        var line = root.Element("releveDeductions")!.Element("rd")!;
        // Amounts in the XML use a dot and two decimals, unlike the CSV.
        Assert.Equal(("1000.00", "200.00", "100.00"), (line.Element("mht")!.Value, line.Element("tva")!.Value, line.Element("prorata")!.Value));
        // Payment dates are written year-month-day.
        Assert.Equal(("87654321", "2", "2026-03-20"), (line.Element("refF")!.Element("if")!.Value, line.Element("mp")!.Element("id")!.Value, line.Element("dpai")!.Value));
    }

    // The password is kept with DPAPI (Windows only): here the settings are saved and read back without one.
    [Fact]
    public void Mail_settings_are_kept_in_the_profile_of_the_workstation()
    {
        // The test writes to the real settings file, so the existing bytes are kept in order to be
        // put back.
        var original = File.Exists(MailSettingsStore.FilePath) ? File.ReadAllBytes(MailSettingsStore.FilePath) : null;
        try
        {
            var settings = new MailSettings("smtp.atlas.ma", 587, MailSecurity.StartTls, "facturation@atlas.ma", "facturation@atlas.ma", "Atlas Négoce");
            new MailService().Save(settings, password: null);

            // A new service instance reads the settings back from the file rather than from the
            // instance that saved them.
            var reloaded = new MailService();

            Assert.Equal(settings, reloaded.Settings);
            Assert.False(reloaded.HasPassword);
        }
        finally
        {
            // The file is removed if none existed before, and otherwise its earlier bytes are
            // written back.
            if (original is null) File.Delete(MailSettingsStore.FilePath);
            else File.WriteAllBytes(MailSettingsStore.FilePath, original);
        }
    }

    [Fact]
    public void Company_card_print_data_fills_the_default_template()
    {
        // Each run gets its own template folder.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var company = new CompanyDto(Guid.NewGuid(), "Atlas Négoce", "ATL", null, "001234567000089", "4521", null, null, null, 100000m,
            null, null, null, null, null, null, true, null);

        // The default templates are written into the folder before the service looks up
        // FicheSociete there.
        PrintTemplates.EnsureDefaults(folder);
        var reports = new ReportService(new ReportOptions { TemplatesFolder = folder });
        var html = reports.Render(reports.FindTemplate("FicheSociete")!,
            new Dictionary<string, object?> { ["Societe"] = PrintData.Company(company) }, "Fiche société").Html;

        Assert.Contains("Atlas Négoce", html);
        Assert.Contains("RC : 4521 – ICE : 001234567000089", html);
        // No placeholder is expected to be left unfilled in the rendered HTML.
        Assert.DoesNotContain("{{", html);
    }

    /// <summary>Writes values in a workbook's first sheet (rows in order, each row's cells left to right).</summary>
    private static byte[] Fill(byte[] book, params (string Cell, object Value)[] cells)
    {
        // The bytes are copied into an expandable stream, because editing the document can make
        // the package grow.
        using var stream = new MemoryStream();
        stream.Write(book);
        // The using block disposes the document before ToArray, so the edits are written to the
        // stream before it is copied out.
        using (var document = SpreadsheetDocument.Open(stream, true))
        {
            var data = document.WorkbookPart!.WorksheetParts.First().Worksheet.GetFirstChild<SheetData>()!;
            foreach (var (reference, value) in cells)
            {
                // The row number is taken from the digits of the reference, so "E5" gives row 5.
                var index = uint.Parse(string.Concat(reference.Where(char.IsDigit)));
                // A missing row is appended at the end. Rows stay in ascending order only if
                // callers give new rows in order, which is why the summary asks for it.
                var row = data.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value == index) ?? data.AppendChild(new Row { RowIndex = index });
                var cell = row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == reference) ?? row.AppendChild(new Cell { CellReference = reference });
                // Strings are written inline, so the shared string table is never touched.
                if (value is string text)
                    (cell.DataType, cell.InlineString) = (CellValues.InlineString, new InlineString(new Text(text)));
                else
                    cell.CellValue = new CellValue(Convert.ToDecimal(value));
            }
        }
        return stream.ToArray();
    }

    /// <summary>Every non-empty cell of the workbook's first sheet, as text.</summary>
    private static Dictionary<string, string> Cells(byte[] book)
    {
        // The workbook is opened read-only, straight from the given bytes.
        using var document = SpreadsheetDocument.Open(new MemoryStream(book), false);
        return document.WorkbookPart!.WorksheetParts.First().Worksheet.Descendants<Cell>()
            .ToDictionary(c => c.CellReference!.Value!, c => c.Text([]));
    }
}
