using System.Collections.Generic;
using System.Linq;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Services;

namespace SmartManagement.Client.Wpf.Services.Printing;

/// <summary>
/// Données communes de mise en page que les modèles Mitenia.Sdk.Reporting consomment.
/// </summary>
internal static class PrintData
{
    /// <summary>Lignes d'un feuillet A4 portrait.</summary>
    internal const int DocumentRows = 40;

    /// <summary>Identité et numéros fiscaux de l'en-tête des documents.</summary>
    public static Dictionary<string, object?> Company(CompanyDto? company)
    {
        if (company is null) return [];
        string?[] fiscal =
        [
            Mention("Capital", company.Capital?.ToString("N2")),
            Mention("RC", company.RcNumber),
            Mention("IF", company.IfNumber),
            Mention("TP", company.TpNumber),
            Mention("CNSS", company.CnssNumber),
            Mention("ICE", company.IceNumber)
        ];
        return new()
        {
            ["Nom"] = company.Name,
            ["Code"] = company.Code,
            ["FormeJuridique"] = company.LegalStatus?.Description ?? company.LegalStatus?.Code,
            ["Ice"] = company.IceNumber,
            ["Rc"] = company.RcNumber,
            ["If"] = company.IfNumber,
            ["Tp"] = company.TpNumber,
            ["Cnss"] = company.CnssNumber,
            ["Capital"] = company.Capital,
            ["Telephone"] = company.Phone,
            ["Mobile"] = company.Mobile,
            ["Fax"] = company.Fax,
            ["Email"] = company.Email,
            ["Logo"] = company.LogoPath,
            ["Adresse"] = Address(company.Address),
            ["Ville"] = company.Address?.City,
            ["Banque"] = company.BankAccount?.BankName,
            ["Agence"] = company.BankAccount?.Agency,
            ["Rib"] = company.BankAccount?.AccountNumber,
            ["Iban"] = company.BankAccount?.Iban,
            ["Swift"] = company.BankAccount?.Swift,
            ["MentionsLegales"] = string.Join(" – ", fiscal.Where(m => m is not null))
        };
    }

    /// <summary>Destinataire d'un document (client, fournisseur ou tiers libre).</summary>
    public static Dictionary<string, object?> Third(ThirdDto? third, string code, string name)
    {
        var address = third?.Addresses.FirstOrDefault(a => a.Type == SmartManagement.Domain.Enums.AddressType.Shipping)
                      ?? third?.Addresses.FirstOrDefault(a => a.Type == SmartManagement.Domain.Enums.AddressType.Billing)
                      ?? third?.Addresses.FirstOrDefault();
        return new()
        {
            ["Code"] = third?.Code ?? code,
            ["Nom"] = third?.Name ?? name,
            ["Ice"] = third?.Ice,
            ["If"] = third?.TaxIdentifier,
            ["Rc"] = third?.TradeRegister,
            ["Patente"] = third?.PatentNumber,
            ["Telephone"] = third?.Phone,
            ["Mobile"] = third?.Mobile,
            ["Email"] = third?.Email,
            ["Adresse"] = Address(address),
            ["Ville"] = address?.City
        };
    }

    public static string? Address(Domain.ValueObjects.Address? address)
        => address is null
            ? null
            : Address(address.Line1, address.Line2, address.ZipCode, address.City, address.Country);

    public static string? Address(string? line1, string? line2, string? zipCode, string? city, string? country)
    {
        var lines = new[] { line1, line2, $"{zipCode} {city}".Trim(), country }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim());
        var text = string.Join("\n", lines);
        return text.Length == 0 ? null : text;
    }

    private static string? Mention(string label, string? value)
        => string.IsNullOrWhiteSpace(value) ? null : $"{label} : {value}";

    /// <summary>
    /// Hauteur estimée (en lignes) des blocs structurels d'un document, en plus des
    /// lignes articles, pour la pagination.
    /// </summary>
    /// <param name="logo">En-tête avec logo.</param>
    /// <param name="discount">Ligne de remise documentaire.</param>
    /// <param name="taxes">Nombre de tranches de TVA distinctes.</param>
    /// <param name="charges">Nombre de charges/taxes par tranche.</param>
    /// <param name="retention">Bloc de retenue à la source (net à payer).</param>
    /// <param name="paid">Ligne d'acompte perçu / déduit.</param>
    /// <param name="credited">Facture liée à un avoir.</param>
    /// <param name="vatDetail">Mention fiscale ou mode TVA sur encaissements.</param>
    /// <param name="infoLeft">Lignes du bloc informations à gauche.</param>
    /// <param name="infoRight">Lignes du bloc informations à droite.</param>
    /// <param name="notesLength">Longueur approximative des notes/conditions.</param>
    public static int ReservedRows(bool logo, bool discount, int taxes, int charges,
        bool retention, bool paid, bool credited, bool vatDetail,
        int infoLeft, int infoRight, int notesLength)
    {
        var rows = 0;
        if (logo) rows += 6;
        if (discount) rows += 2;
        if (taxes > 0) rows += taxes + 3;
        if (charges > 0) rows += charges + 3;
        if (retention) rows += 3;
        if (paid) rows++;
        if (credited) rows++;
        if (paid || credited) rows++;
        if (vatDetail) rows++;
        rows += Math.Max(0, Math.Max(infoLeft, infoRight) - 2);
        if (notesLength > 0) rows += (int)Math.Ceiling((notesLength + 15) / 95.0);
        return rows;
    }

    /// <summary>
    /// Complète les lignes articles d'un feuillet A4 portrait (40 lignes) par des lignes
    /// vides pour remplir la feuille, en réservant une hauteur (en lignes) aux blocs
    /// structurels du document.
    /// </summary>
    public static List<Dictionary<string, object?>> PageLines(
        IReadOnlyList<Dictionary<string, object?>> lines, int reservedRows = 0)
    {
        var page = new List<Dictionary<string, object?>>(lines);
        var toFill = DocumentRows - reservedRows - lines.Sum(Height);
        for (var i = toFill; i > 0; i--)
            page.Add(new() { ["Numero"] = null, ["Reference"] = " ", ["Designation"] = " ", ["Quantite"] = null, ["Unite"] = null, ["PrixUnitaire"] = null, ["Remise"] = null, ["TauxTva"] = null, ["MontantHt"] = null });
        return page;
    }

    /// <summary>Hauteur (en lignes) estimée d'une ligne article : la plus grande entre
    /// celle de son libellé et celle de sa référence.</summary>
    internal static int Height(Dictionary<string, object?> line)
        => Math.Max(Lines(line.GetValueOrDefault("Designation"), 34),
            Lines(line.GetValueOrDefault("Reference"), 12));

    internal static int Lines(object? value, int width)
        => value is string { Length: > 0 } text ? (int)Math.Ceiling(text.Length / (double)width) : 1;
}
