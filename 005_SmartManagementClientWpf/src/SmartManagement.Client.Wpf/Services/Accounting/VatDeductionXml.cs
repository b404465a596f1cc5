/*
 * Turns a VAT deduction statement DTO into an XML document and writes it either as a plain XML
 * file or inside a zip archive. Build writes the header values followed by one rd element per
 * statement line. Save chooses the output form from the path's extension. Amounts use invariant
 * two-decimal text and dates use yyyy-MM-dd, so the output does not depend on the machine's
 * culture.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Accounting;

internal static class VatDeductionXml
{
    public static XDocument Build(VatDeductionStatementDto statement)
    {
        // Null tax identifiers and ICE values become empty elements. The statement-level prorata
        // is repeated inside every line.
        return new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement("DeclarationReleveDeduction",
                new XElement("identifiantFiscal", statement.TaxIdentifier ?? string.Empty),
                new XElement("annee", statement.Year),
                new XElement("periode", statement.Period),
                new XElement("regime", statement.Regime),
                new XElement("releveDeductions",
                    statement.Lines.Select(line => new XElement("rd",
                        new XElement("ord", line.Order),
                        new XElement("num", line.InvoiceNumber),
                        new XElement("des", line.Designation),
                        new XElement("mht", Amount(line.WithoutTaxAmount)),
                        new XElement("tva", Amount(line.VatAmount)),
                        new XElement("ttc", Amount(line.TotalAmount)),
                        new XElement("refF",
                            new XElement("if", line.SupplierTaxIdentifier ?? string.Empty),
                            new XElement("nom", line.SupplierName),
                            new XElement("ice", line.SupplierIce ?? string.Empty)),
                        new XElement("tx", Amount(line.Rate)),
                        new XElement("prorata", Amount(statement.Prorata)),
                        new XElement("mp", new XElement("id", line.PaymentModeCode)),
                        new XElement("dpai", line.PaymentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                        new XElement("dfac", line.InvoiceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))))));
    }

    public static void Save(VatDeductionStatementDto statement, string path)
    {
        var document = Build(statement);

        // Any path that does not end in .zip, compared case-insensitively, receives the XML
        // directly.
        if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            document.Save(path);
            return;
        }

        // ZipArchiveMode.Create cannot open an existing file, so an earlier archive at the same
        // path is removed first.
        if (File.Exists(path)) File.Delete(path);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // The entry takes the archive's own file name with an .xml extension, so statement.zip
        // holds statement.xml.
        var entry = archive.CreateEntry(Path.ChangeExtension(Path.GetFileName(path), ".xml"));
        // The using declarations dispose the stream before the archive at method end, so the entry
        // is complete before the archive closes.
        using var stream = entry.Open();
        document.Save(stream);
    }

    /// <summary>
    /// Always gives two decimals with a point; for example, 1234.5 becomes "1234.50".
    /// </summary>
    private static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
