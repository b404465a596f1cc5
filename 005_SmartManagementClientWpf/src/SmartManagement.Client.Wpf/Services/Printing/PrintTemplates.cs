/*
 * Builds Word templates with TemplateDocumentBuilder. These are fixed layouts for the company,
 * third-party and product cards, the till ticket, the reminder letter and three list reports, plus
 * one shared layout that serves every document type. EnsureDefaults saves each layout as .docx
 * only when neither a .docx nor a .dotx of that name exists, while EnsureReport saves a report
 * layout from the caller's columns unconditionally. Double-brace placeholders name paths into the
 * data given at render time, with an optional .NET format after a colon, e.g.
 * {{Totaux.TotalHt:N2}} prints the net total with two decimals.
 */
using System.IO;
using Mitenia.Sdk.Reporting.Templates;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Services.Printing;

/// <summary>
/// Modèles Word d'impression du poste. Les modèles par défaut sont écrits au premier aperçu dans le dossier des
/// modèles, où l'utilisateur peut ensuite les retoucher : un modèle existant n'est jamais remplacé. Les modèles
/// des états sont au contraire réécrits à chaque impression, d'après les colonnes affichées.
/// </summary>
public static class PrintTemplates
{
    /// <summary>
    /// Totals shared by the document list report: net, VAT and a bold gross line, all read from
    /// Totaux and formatted N2.
    /// </summary>
    private static readonly TemplateTotal[] DocumentListTotals =
    [
        new("Total HT", "{{Totaux.TotalHt:N2}}"),
        new("TVA", "{{Totaux.Tva:N2}}"),
        new(new TemplateText("Total TTC", Bold: true), new TemplateText("{{Totaux.TotalTtc:N2}}", Bold: true)),
    ];

    /// <summary>
    /// Pairs of a name and a builder. Each name becomes the file name (name + .docx) that the
    /// preview later looks up with FindTemplate. The builders are delegates, so a layout is built
    /// only when its file is missing. Column widths in each report add up to 100, e.g.
    /// 12+9+13+22+10+10+12+12 for EtatPieces. The third-party column of EtatPieces takes its header
    /// from the {{Etat.LibelleTiers}} placeholder, so the heading comes from the data rather than
    /// being fixed.
    /// </summary>
    private static readonly (string Name, Func<TemplateDocumentBuilder> Build)[] Defaults =
    [
        ("FicheSociete", CompanyCard),
        ("FicheTiers", ThirdCard),
        ("FicheArticle", ProductCard),
        ("TicketCaisse", Ticket),
        ("LettreRelance", ReminderLetter),
        ("EtatPieces", () => Report(
        [
            Column("Numéro", "Numero", 12), Column("Date", "Date:dd/MM/yyyy", 9), Column("Type", "Type", 13),
            new TemplateTableColumn("{{Etat.LibelleTiers}}", "{{Lignes.Tiers}}", 22, false), Column("Référence", "Reference", 10),
            Column("Statut", "Statut", 10), Column("Total HT", "TotalHt:N2", 12, true), Column("Total TTC", "TotalTtc:N2", 12, true),
        ], DocumentListTotals)),
        ("EtatArticles", () => Report(
        [
            Column("Code", "Code", 10), Column("Référence", "Reference", 12), Column("Désignation", "Designation", 30),
            Column("Famille", "Famille", 12), Column("Statut", "Statut", 8), Column("Prix d'achat", "PrixAchat:N2", 9, true),
            Column("Prix HT", "PrixHt:N2", 9, true), Column("Stock", "Stock", 10, true),
        ], [])),
        ("EtatTiers", () => Report(
        [
            Column("Code", "Code", 10), Column("Nom", "Nom", 26), Column("Ville", "Ville", 12), Column("Téléphone", "Telephone", 13),
            Column("E-mail", "Email", 21), Column("ICE", "Ice", 18),
        ], [])),
    ];

    /// <summary>Écrit dans <paramref name="folder"/> les modèles par défaut qui n'y sont pas encore.</summary>
    public static void EnsureDefaults(string folder)
    {
        // Existence is checked name by name, so a template the user has edited or replaced, as
        // .docx or .dotx, is kept and only missing ones are written.
        foreach (var (name, build) in Defaults)
            if (!Exists(folder, name)) build().Save(Path.Combine(folder, name + ".docx"));
        // Every DocumentType value is mapped through Document. Distinct merges values that share a
        // name, such as any unlisted type falling to "Piece", so each file is written once, and
        // every one of them comes from the same Piece layout.
        foreach (var name in Enum.GetValues<DocumentType>().Select(Document).Distinct())
            if (!Exists(folder, name)) Piece().Save(Path.Combine(folder, name + ".docx"));
    }

    /// <summary>Écrit le modèle d'un état : titre, filtres, tableau des colonnes affichées et totaux.</summary>
    public static void EnsureReport(string folder, string templateName, List<TemplateTableColumn> columns, TemplateTotal[] totals)
        => Report([.. columns], totals).Save(Path.Combine(folder, templateName + ".docx"));

    /// <summary>Nom du modèle d'impression d'un type de pièce.</summary>
    public static string Document(DocumentType type) => type switch
    {
        DocumentType.Quotation => "Devis",
        DocumentType.CustomerOrder => "CommandeClient",
        DocumentType.GoodDelivery => "BonLivraison",
        DocumentType.CustomerInvoice => "Facture",
        DocumentType.CustomerCreditNote => "Avoir",
        DocumentType.SupplierOrder => "CommandeFournisseur",
        DocumentType.GoodReceipt => "BonReception",
        DocumentType.SupplierInvoice => "FactureFournisseur",
        DocumentType.SupplierCreditNote => "AvoirFournisseur",
        _ => "Piece",
    };

    /// <summary>
    /// A .dotx of the same name also counts as present, although only .docx files are written here.
    /// </summary>
    private static bool Exists(string folder, string name)
        => File.Exists(Path.Combine(folder, name + ".docx")) || File.Exists(Path.Combine(folder, name + ".dotx"));

    /// <summary>Colonne répétée pour chaque élément de <c>Lignes</c> ; <paramref name="cell"/> est le chemin, format compris.</summary>
    private static TemplateTableColumn Column(string header, string cell, int percent, bool right = false)
        => new(header, "{{Lignes." + cell + "}}", percent, right);

    /// <summary>Paragraphe « libellé : valeur », retiré quand la valeur est vide.</summary>
    private static TemplateText Field(string label, string path, string? format = null)
        => $"{{{{?{path}}}}}{label} : {{{{{path}{(format is null ? string.Empty : ":" + format)}}}}}";

    private static TemplateDocumentBuilder Fields(this TemplateDocumentBuilder builder, params TemplateText[] lines)
    {
        // Each line becomes its own paragraph with the same second argument, 2, and the builder is
        // returned so the card builders can keep chaining.
        foreach (var line in lines) builder.Paragraph(line, 2);
        return builder;
    }

    /// <summary>
    /// Layout shared by the list reports: title, filters line, italic note, the column table,
    /// optional totals and a count in the footer, all read from Etat and Lignes paths.
    /// </summary>
    private static TemplateDocumentBuilder Report(TemplateTableColumn[] columns, TemplateTotal[] totals)
    {
        // The filters and note paragraphs begin with a {{?...}} marker on their own path, the same
        // form Field uses, so they are removed when the value is empty.
        var builder = new TemplateDocumentBuilder()
            .Title("{{Etat.Titre}}")
            .Paragraph("{{?Etat.Filtres}}{{Etat.Filtres}}")
            .Paragraph(new TemplateText("{{?Etat.Note}}{{Etat.Note}}", Italic: true))
            .Space()
            .Table(columns)
            .Space();
        // An empty totals array, as for EtatArticles and EtatTiers, leaves out the totals block;
        // 40 is passed through unchanged for the others.
        if (totals.Length > 0) builder.Totals(40, totals);
        // The footer comes last, and the finished builder goes back to the caller, which saves it.
        return builder.Footer("{{Etat.Nombre}}");
    }

    /// <summary>
    /// Company card: the logo paragraph carries the Societe.Logo marker, followed by the title, the
    /// bold name and one Field per registration, contact and bank detail, each removed when empty.
    /// Capital is formatted N2, and the footer holds the legal mentions.
    /// </summary>
    private static TemplateDocumentBuilder CompanyCard() => new TemplateDocumentBuilder()
        .Paragraph("{{?Societe.Logo}}{{@Societe.Logo:5cm}}")
        .Title("Fiche société")
        .Paragraph(new TemplateText("{{Societe.Nom}}", Bold: true, Size: 12))
        .Fields(Field("Code", "Societe.Code"), Field("Forme juridique", "Societe.FormeJuridique"), Field("Capital", "Societe.Capital", "N2"),
            Field("Adresse", "Societe.Adresse"), Field("Téléphone", "Societe.Telephone"), Field("Mobile", "Societe.Mobile"),
            Field("Fax", "Societe.Fax"), Field("E-mail", "Societe.Email"), Field("ICE", "Societe.Ice"), Field("RC", "Societe.Rc"),
            Field("IF", "Societe.If"), Field("TP", "Societe.Tp"), Field("CNSS", "Societe.Cnss"), Field("Banque", "Societe.Banque"),
            Field("Agence", "Societe.Agence"), Field("RIB", "Societe.Rib"), Field("IBAN", "Societe.Iban"), Field("SWIFT", "Societe.Swift"))
        .Footer("{{Societe.MentionsLegales}}");

    /// <summary>
    /// Third-party card: the title joins type and code, e.g. "Fiche Client C001" for type "Client"
    /// and code "C001". The salesperson line takes its label from Tiers.LibelleCommercial and is
    /// guarded by its own marker. The VAT exemption line is always printed. The address table
    /// widths add up to 100 (20 + 60 + 20), under a bold heading guarded by {{?Adresses}}.
    /// </summary>
    private static TemplateDocumentBuilder ThirdCard() => new TemplateDocumentBuilder()
        .Title("Fiche {{Tiers.Type}} {{Tiers.Code}}")
        .Paragraph(new TemplateText("{{Tiers.Nom}}", Bold: true, Size: 12))
        .Fields(Field("Tiers principal", "Tiers.Principal"), Field("Forme juridique", "Tiers.FormeJuridique"), Field("Famille", "Tiers.Famille"),
            Field("ICE", "Tiers.Ice"), Field("IF", "Tiers.If"), Field("RC", "Tiers.Rc"), Field("Patente", "Tiers.Patente"), Field("CNSS", "Tiers.Cnss"),
            Field("Capital", "Tiers.Capital", "N2"), Field("Téléphone", "Tiers.Telephone"), Field("Mobile", "Tiers.Mobile"), Field("Fax", "Tiers.Fax"),
            Field("E-mail", "Tiers.Email"), Field("Site web", "Tiers.SiteWeb"), "{{?Tiers.Commercial}}{{Tiers.LibelleCommercial}} : {{Tiers.Commercial}}",
            Field("Condition de paiement", "Tiers.ConditionPaiement"), Field("Plafond d'encours", "Tiers.CreditGaranti", "N2"),
            Field("Banque", "Tiers.Banque"), Field("RIB", "Tiers.Rib"), "Exonéré de TVA : {{Tiers.Exonere}}")
        .Space()
        .Paragraph(new TemplateText("{{?Adresses}}Adresses", Bold: true))
        .Table(new TemplateTableColumn("Type", "{{Adresses.Type}}", 20, false), new TemplateTableColumn("Adresse", "{{Adresses.Adresse}}", 60, false),
            new TemplateTableColumn("Ville", "{{Adresses.Ville}}", 20, false));

    /// <summary>
    /// Product card: quantities, stock and margin use 0.##, at most two decimals with no trailing
    /// zeros, so 12.50 prints as 12.5 and 3.00 as 3. Money uses N2. The stock management line is
    /// always printed. The price table (40+20+20+20) and the characteristics table (30+40+30) each
    /// sit under a bold heading guarded by its list's marker.
    /// </summary>
    private static TemplateDocumentBuilder ProductCard() => new TemplateDocumentBuilder()
        .Title("Fiche article {{Article.Code}}")
        .Paragraph(new TemplateText("{{Article.Designation}}", Bold: true, Size: 12))
        .Paragraph("{{?Article.Image}}{{@Article.Image:5cm}}")
        .Fields(Field("Référence", "Article.Reference"), Field("Description", "Article.Description"), Field("Code-barres", "Article.CodeBarres"),
            Field("Statut", "Article.Statut"), Field("Catégorie", "Article.Categorie"), Field("Client", "Article.Client"), Field("Famille", "Article.Famille"),
            Field("Unité", "Article.Unite"), Field("Conditionnement", "Article.Conditionnement"), Field("Quantité par conditionnement", "Article.QteConditionnement", "0.##"),
            Field("TVA", "Article.Tva"), Field("Prix d'achat", "Article.PrixAchat", "N2"), Field("Frais logistiques", "Article.FraisLogistiques", "N2"),
            Field("Coût de revient", "Article.CoutRevient", "N2"), Field("Marge %", "Article.Marge", "0.##"), Field("Prix HT", "Article.PrixHt", "N2"),
            Field("Prix TTC", "Article.PrixTtc", "N2"), Field("CMUP", "Article.Cmup", "N2"), "Gestion de stock : {{Article.GestionStock}}",
            Field("Stock", "Article.Stock", "0.##"), Field("Stock minimum", "Article.StockMin", "0.##"), Field("Stock maximum", "Article.StockMax", "0.##"),
            Field("Compte d'achat", "Article.CompteAchat"), Field("Compte de vente", "Article.CompteVente"), Field("Garantie", "Article.Garantie"),
            Field("Observation", "Article.Observation"))
        .Space()
        .Paragraph(new TemplateText("{{?Tarifs}}Tarifs", Bold: true))
        .Table(new TemplateTableColumn("Famille de clients", "{{Tarifs.Famille}}", 40, false), new TemplateTableColumn("À partir de", "{{Tarifs.QuantiteMin:0.##}}", 20, true),
            new TemplateTableColumn("Prix HT", "{{Tarifs.PrixHt:N2}}", 20, true), new TemplateTableColumn("Prix TTC", "{{Tarifs.PrixTtc:N2}}", 20, true))
        .Space()
        .Paragraph(new TemplateText("{{?Caracteristiques}}Caractéristiques", Bold: true))
        .Table(new TemplateTableColumn("Groupe", "{{Caracteristiques.Groupe}}", 30, false), new TemplateTableColumn("Caractéristique", "{{Caracteristiques.Libelle}}", 40, false),
            new TemplateTableColumn("Valeur", "{{Caracteristiques.Valeur}}", 30, true));

    /// <summary>
    /// Till ticket: the first field line is the date and time with no label. The line table widths
    /// add to 100 (46+10+16+12+16), and the unit price is labelled TTC. The payment, received,
    /// change, remaining and article count lines are each removed when empty, and the closing
    /// thank-you line is always printed.
    /// </summary>
    private static TemplateDocumentBuilder Ticket() => new TemplateDocumentBuilder()
        .Title("Ticket {{Ticket.Numero}}")
        .Fields("{{Ticket.Date:dd/MM/yyyy HH:mm}}", Field("Client", "Ticket.Client"))
        .Space()
        .Table(Column("Article", "Designation", 46), Column("Qté", "Quantite:0.##", 10, true), Column("PU TTC", "PrixUnitaire:N2", 16, true),
            Column("Remise %", "Remise:0.##", 12, true), Column("Montant", "Montant:N2", 16, true))
        .Space()
        .Totals(50,
            new("Total HT", "{{Totaux.TotalHt:N2}}"), new("TVA", "{{Totaux.Tva:N2}}"),
            new(new TemplateText("Total TTC", Bold: true), new TemplateText("{{Totaux.TotalTtc:N2}}", Bold: true)))
        .Fields(Field("Mode de règlement", "Ticket.Mode"), Field("Reçu", "Ticket.Recu", "N2"), Field("Rendu", "Ticket.Rendu", "N2"),
            Field("Reste dû", "Ticket.Reste", "N2"), Field("Nombre d'articles", "Ticket.Articles", "0.##"))
        .Paragraph("Merci de votre visite.");

    /// <summary>
    /// Reminder letter: a two-column header with an empty left half and a boxed recipient block on
    /// the right, then the right-aligned date, title and introduction. Next come the invoice table
    /// with due date and days late (20+15+15+14+18+18 = 100), a single bold total and the
    /// conclusion, all taken from Relance paths.
    /// </summary>
    private static TemplateDocumentBuilder ReminderLetter() => new TemplateDocumentBuilder()
        .Columns(new TemplateColumn(50, []),
            new TemplateColumn(50, [new TemplateText("{{Tiers.Nom}}", Bold: true), "{{Tiers.Adresse}}", "{{?Tiers.Ice}}ICE : {{Tiers.Ice}}"], Boxed: true))
        .Space(12)
        .Paragraph(new TemplateText("Le {{Relance.Date:dd/MM/yyyy}}", Right: true))
        .Title("{{Relance.Titre}}")
        .Paragraph("{{Relance.Introduction}}", 8)
        .Table(Column("Facture", "Numero", 20), Column("Date", "Date:dd/MM/yyyy", 15), Column("Échéance", "Echeance:dd/MM/yyyy", 15),
            Column("Retard (j)", "Retard", 14, true), Column("Montant", "Montant:N2", 18, true), Column("Reste dû", "Reste:N2", 18, true))
        .Space()
        .Totals(40, new TemplateTotal(new TemplateText("Total dû", Bold: true), new TemplateText("{{Relance.Total:N2}}", Bold: true)))
        .Space()
        .Paragraph("{{Relance.Conclusion}}");

    /// <summary>
    /// Layout shared by every document type. It starts with the company block beside the document
    /// title (55/45), then the references beside a boxed third-party block (55/45), then the line
    /// table (13+35+8+7+11+7+7+12 = 100). In the totals, Total HT, TVA and Total TTC always print.
    /// Discount, other taxes, other charges, withholding and the paid and remaining lines carry a
    /// {{?...:ligne}} marker on their amount. The net-to-pay line uses the withholding marker, so
    /// it appears only when there is a withholding.
    /// </summary>
    private static TemplateDocumentBuilder Piece() => new TemplateDocumentBuilder()
        .Columns(
            new TemplateColumn(55, ["{{?Societe.Logo}}{{@Societe.Logo:4cm}}", new TemplateText("{{Societe.Nom}}", Bold: true, Size: 12), "{{Societe.Adresse}}",
                "{{?Societe.Telephone}}Tél. : {{Societe.Telephone}}", "{{?Societe.Email}}{{Societe.Email}}"]),
            new TemplateColumn(45, [new TemplateText("{{Piece.Titre}}", Bold: true, Size: 16, Right: true, Color: "1F3864"),
                new TemplateText("N° {{Piece.Numero}}", Bold: true, Right: true), new TemplateText("Date : {{Piece.Date:dd/MM/yyyy}}", Right: true),
                new TemplateText("{{?Piece.Echeance}}Échéance : {{Piece.Echeance:dd/MM/yyyy}}", Right: true)]))
        .Space()
        .Columns(
            new TemplateColumn(55, [Field("Référence", "Piece.Reference"), Field("Commercial", "Piece.Commercial"), Field("Conditions", "Piece.Condition"),
                Field("Pièce d'origine", "Piece.Origine")]),
            new TemplateColumn(45, [new TemplateText("{{Piece.LibelleTiers}}", Italic: true), new TemplateText("{{Tiers.Nom}}", Bold: true), "{{Tiers.Adresse}}",
                "{{?Tiers.Ice}}ICE : {{Tiers.Ice}}"], Boxed: true))
        .Space()
        .Table(Column("Référence", "Reference", 13), Column("Désignation", "Designation", 35), Column("Qté", "Quantite:0.##", 8, true),
            Column("Unité", "Unite", 7), Column("PU HT", "PrixUnitaire:N2", 11, true), Column("Rem. %", "Remise:0.##", 7, true),
            Column("TVA %", "TauxTva:0.##", 7, true), Column("Montant HT", "MontantHt:N2", 12, true))
        .Space()
        .Totals(45,
            new("{{?Totaux.Remise:ligne}}Remise", "{{Totaux.Remise:N2}}"), new("Total HT", "{{Totaux.TotalHt:N2}}"), new("TVA", "{{Totaux.TotalTva:N2}}"),
            new("{{?Totaux.AutresTaxes:ligne}}Autres taxes", "{{Totaux.AutresTaxes:N2}}"), new("{{?Totaux.AutresCharges:ligne}}Autres charges", "{{Totaux.AutresCharges:N2}}"),
            new(new TemplateText("Total TTC ({{Piece.Devise}})", Bold: true), new TemplateText("{{Totaux.TotalTtc:N2}}", Bold: true)),
            new("{{?Totaux.Retenue:ligne}}Retenue à la source", "{{Totaux.Retenue:N2}}"),
            new(new TemplateText("{{?Totaux.Retenue:ligne}}{{Totaux.LibelleNet}}", Bold: true), new TemplateText("{{Totaux.NetAPayer:N2}}", Bold: true)),
            new("{{?Totaux.Paye:ligne}}Déjà réglé", "{{Totaux.Paye:N2}}"), new("{{?Totaux.Paye:ligne}}Reste à payer", "{{Totaux.Reste:N2}}"))
        .Space()
        .Paragraph("{{?Piece.Notes}}{{Piece.Notes}}")
        .Footer("{{Societe.MentionsLegales}}");
}
