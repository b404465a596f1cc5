using System.IO;
using System.Globalization;
using System.Text;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Accounting;

/// <summary>Export comptable en CSV détaillé : une ligne par mouvement comptable,
/// format lisible par un logiciel de comptabilité ou un expert.</summary>
internal static class AccountingCsv
{
    /// <summary>Montant formaté pour un tableur francisé : séparateur décimal
    /// virgule, zéro remplacé par une cellule vide.</summary>
    private static string Amount(decimal amount) =>
        amount == 0 ? string.Empty : amount.ToString("0.00", French);

    /// <summary>Champ CSV : sauts de ligne remplacés par des espaces, guillemets
    /// si le texte contient un séparateur ou un guillemet.</summary>
    private static string Field(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var cleaned = value.Replace('\r', ' ').Replace('\n', ' ');
        // Semicolon is the separator and the double quote the escape. Inner quotes are doubled, so
        // a"b;c becomes "a""b;c". Line breaks were already flattened, so each entry stays on one
        // physical line.
        return cleaned.IndexOfAny([';', '"']) < 0
            ? cleaned
            : "\"" + cleaned.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Writes one row per entry, in enumeration order. An empty sequence still writes the header
    /// row.
    /// </summary>
    public static void Write(string path, IEnumerable<AccountingEntryDto> entries)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Journal;Date;Pièce;Compte;Tiers;Libellé;Débit;Crédit");
        foreach (var entry in entries)
        {
            // The date uses day/month/year with the invariant culture, so the separators never
            // follow the machine's culture.
            builder.Append(Field(entry.Journal)).Append(';')
                .Append(entry.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)).Append(';')
                .Append(Field(entry.Piece)).Append(';')
                .Append(Field(entry.Account)).Append(';')
                .Append(Field(entry.ThirdCode)).Append(';')
                .Append(Field(entry.Label)).Append(';')
                .Append(Amount(entry.Debit)).Append(';')
                .Append(Amount(entry.Credit))
                .AppendLine();
        }
        // UTF8Encoding(true) writes a byte order mark, so readers detect UTF-8 for the accented
        // headers. An existing file at the path is overwritten.
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(true));
    }

    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");
}
