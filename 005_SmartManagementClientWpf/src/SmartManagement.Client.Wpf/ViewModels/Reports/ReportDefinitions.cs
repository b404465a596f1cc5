/*
 * Maps each report key to a menu title and to a ReportDefinition that pairs column layouts,
 * grouping dimensions and filter flags with a loader delegate. Each loader sends one
 * IReportService query and flattens the returned DTOs into ReportRow dictionaries. Those
 * dictionaries are keyed by the same strings the columns use, plus underscore-prefixed keys that
 * only the dimension selectors read. Callers take a key from Keys, show MenuTitle(key), build the
 * screen with Create(key, side), and then invoke its LoadAsync with a service, a filter and a
 * token. Columns and dimensions are static instances shared by every definition that lists them.
 */
using System.Globalization;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Domain.Enums;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.ViewModels.Reports;

/// <summary>Dispatches a report key onto its service query and defines its screen.</summary>
public static class ReportDefinitions
{
    /// <summary>
    /// The string values, not the constant names, are what MenuTitle and Create match on and what
    /// ends up in ReportDefinition.Key. Renaming a constant is harmless, but changing its value
    /// changes the string callers must pass.
    /// </summary>
    public const string OrderBook = "OrderState";
    public const string Backlog = "OrderBacklogState";
    public const string Invoicing = "InvoiceState";
    public const string Outstanding = "SituationState";
    public const string Sales = "SalesState";
    public const string Payments = "PaymentState";
    public const string WithholdingTax = "TavRasState";
    public const string ProductStatistics = "ProductMarginState";
    public const string Commissions = "TradeCommissionState";

    /// <summary>
    /// Holds each of the nine keys once, and both MenuTitle and Create have exactly one arm per
    /// key. A key added here without matching arms in both switches makes those methods throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } =
    [
        OrderBook, Backlog, Invoicing, Outstanding, Sales,
        Payments, WithholdingTax, ProductStatistics, Commissions
    ];

    /// <summary>
    /// The menu title ignores the side, unlike the titles built in Create. For example, Sales
    /// always reads "État des ventes" here, while Create shows "État des achats" for the supplier
    /// side.
    /// </summary>
    public static string MenuTitle(string key) => key switch
    {
        OrderBook => "Portefeuille des commandes",
        Backlog => "Reliquats de commandes",
        Invoicing => "Facturation",
        Outstanding => "Créances",
        Sales => "État des ventes",
        Payments => "État des règlements",
        WithholdingTax => "TVA retenue à la source",
        ProductStatistics => "Statistiques articles",
        Commissions => "État des commissions",
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Unknown report.")
    };

    /// <summary>
    /// Builds a fresh definition on every call, and the side only changes titles, one column header
    /// and notes. Which rows come back is decided by the filter passed later to LoadAsync.
    /// ProductStatistics and Commissions override that filter's side to Customer.
    /// </summary>
    public static ReportDefinition Create(string key, ThirdType side)
    {
        // Any side other than Customer gets the supplier wording.
        var customer = side == ThirdType.Customer;

        // Every column key must match a dictionary key written by that definition's loader, or the
        // cell has no value. For example, Backlog's "Statut", "Livree", "Reste" and "MontantReste"
        // come from BacklogAsync. The ProductStatistics ratio divides the "Marge" value by the
        // "MontantHt" value, both filled by LinesAsync. The Outstanding "Age" selector casts
        // "_TrancheOrdre" and "_Tranche" to string, and only OutstandingAsync writes those keys.
        return key switch
        {
            OrderBook => new ReportDefinition
            {
                Key = key,
                Title = customer ? "Portefeuille des commandes clients" : "Portefeuille des commandes fournisseurs",
                TemplateName = "EtatPortefeuilleCommandes",
                StartsAtYearStart = false,
                Columns =
                [
                    Number, Date, Third, Commercial, ProductCode, Designation,
                    Quantity("Qté commandée"), UnitPrice, Amount("MontantHt", "Montant net HT")
                ],
                Dimensions = [Detail, ByThird, ByProduct, ByFamily, ByCommercial, ByMonth],
                Note = "Commandes validées non encore transformées.",
                LoadAsync = (service, filter, token) => LinesAsync(service, filter, DocumentLinesReportSource.OrderBook, token)
            },
            Backlog => new ReportDefinition
            {
                Key = key,
                Title = customer ? "Reliquats de commandes clients" : "Reliquats de commandes fournisseurs",
                TemplateName = "EtatReliquatsCommandes",
                StartsAtYearStart = false,
                Columns =
                [
                    Number, Date, Third, Commercial, ProductCode, Designation,
                    new ReportColumn("Statut", "Statut", ReportFormat.Text, 110, false),
                    Quantity("Qté commandée"),
                    new ReportColumn("Livree", customer ? "Qté livrée" : "Qté reçue", ReportFormat.Quantity, 100, true),
                    new ReportColumn("Reste", "Reste à livrer", ReportFormat.Quantity, 100, true),
                    Amount("MontantReste", "Montant restant HT")
                ],
                Dimensions = [Detail, ByThird, ByProduct, ByFamily, ByCommercial, ByMonth],
                Note = customer
                    ? "Commandes validées ou transformées : quantité commandée moins celle des bons de livraison / factures validés générés depuis la commande."
                    : "Commandes validées ou transformées : quantité commandée moins celle des bons de réception / factures validés générés depuis la commande.",
                LoadAsync = BacklogAsync
            },
            Sales => new ReportDefinition
            {
                Key = key,
                Title = customer ? "État des ventes" : "État des achats",
                TemplateName = "EtatVentes",
                Columns =
                [
                    Type, Number, Date, Third, Commercial, ProductCode, Designation,
                    Quantity("Quantité"), UnitPrice, Amount("MontantHt", "Montant net HT")
                ],
                Dimensions = [Detail, ByThird, ByProduct, ByFamily, ByCommercial, ByMonth],
                DefaultDimension = "Third",
                Note = "Factures et avoirs validés (avoirs déduits), montants nets des remises.",
                LoadAsync = (service, filter, token) => LinesAsync(service, filter, DocumentLinesReportSource.Invoiced, token)
            },
            ProductStatistics => new ReportDefinition
            {
                Key = key,
                Title = "Statistiques articles",
                // Turnover and cost of sale from invoice lines (credit notes
                // deducted), with the unit cost frozen on the line at entry.
                TemplateName = "EtatStatistiquesArticles",
                // Client side only.
                AllowsSideChoice = false,
                Columns =
                [
                    Number, Date, Third, Commercial, ProductCode, Designation,
                    new ReportColumn("Famille", "Famille", ReportFormat.Text, 130, false),
                    Quantity("Qté vendues"),
                    Amount("MontantHt", "CA net HT"),
                    Amount("Cout", "Coût de revient"),
                    Amount("Marge", "Marge")
                ],
                Ratios = [new ReportRatio("TauxMarge", "% marge / CA", "Marge", "MontantHt")],
                Dimensions = [Detail, ByProduct, ByFamily, ByThird, ByCommercial, ByMonth],
                DefaultDimension = "Product",
                Note = "Factures et avoirs clients validés. Coût = CMUP de l'article figé à la saisie de la ligne.",
                LoadAsync = (service, filter, token) => LinesAsync(
                    service, filter with { Side = ThirdType.Customer },
                    DocumentLinesReportSource.Invoiced, token)
            },
            Commissions => new ReportDefinition
            {
                Key = key,
                Title = "État des commissions",
                // The earned part follows invoicing, the collected part the
                // share of each invoice already settled.
                TemplateName = "EtatCommissions",
                AllowsSideChoice = false,
                Columns =
                [
                    Number, Date, Third, Commercial, ProductCode, Designation,
                    new ReportColumn("Famille", "Famille", ReportFormat.Text, 120, false),
                    Amount("Base", "CA net HT"),
                    new ReportColumn("Taux", "Taux %", ReportFormat.Percent, 75, false),
                    Amount("Commission", "Commission (facturé)"),
                    new ReportColumn("Paye", "% payé", ReportFormat.Percent, 75, false),
                    Amount("CommissionEncaissee", "Commission (encaissé)")
                ],
                Dimensions = [Detail, ByCommercial, ByThird, ByFamily, ByMonth],
                DefaultDimension = "Commercial",
                Note = "Factures et avoirs clients validés (avoirs déduits) des commerciaux ayant un taux (Paramétrage › Commissions des commerciaux). Commission encaissée = commission × part de la facture déjà réglée.",
                LoadAsync = CommissionsAsync
            },
            Invoicing => new ReportDefinition
            {
                Key = key,
                Title = customer ? "Facturation clients" : "Facturation fournisseurs",
                // Every validated invoice of the selected side for the period.
                TemplateName = "EtatFacturation",
                Columns =
                [
                    Type, Number, Date, Third, Commercial,
                    Amount("Ht", "Total HT"), Amount("Tva", "TVA"), Amount("Ttc", "Total TTC"),
                    Amount("Retenue", "TVA retenue"), Amount("NetAPayer", "Net à payer"),
                    Amount("Regle", "Réglé"), Amount("Reste", "Reste dû")
                ],
                Dimensions = [Detail, ByThird, ByCommercial, ByMonth],
                Note = "Factures et avoirs validés (avoirs déduits).",
                LoadAsync = (service, filter, token) => InvoicesAsync(service, filter, InvoicesReportScope.Invoicing, token)
            },
            Outstanding => new ReportDefinition
            {
                Key = key,
                Title = customer ? "Créances clients" : "Dettes fournisseurs",
                // Every invoice not fully settled at the situation date, aged
                // in 30-day brackets from its due date.
                TemplateName = "EtatCreances",
                IsAsOfDate = true,
                Columns =
                [
                    Number, Date,
                    new ReportColumn("Echeance", "Échéance", ReportFormat.Date, 95, false),
                    new ReportColumn("Retard", "Jours de retard", ReportFormat.Integer, 95, false),
                    Third, Commercial,
                    Amount("NetAPayer", "Net à payer"), Amount("Regle", "Réglé"), Amount("Reste", "Reste dû"),
                    Amount("NonEchu", "Non échu"), Amount("J30", "1 à 30 j"), Amount("J60", "31 à 60 j"),
                    Amount("J90", "61 à 90 j"), Amount("Plus90", "Plus de 90 j")
                ],
                Dimensions = [Detail, ByThird, ByCommercial,
                    new ReportDimension("Age", "Ancienneté",
                        row => ((string)row.Values["_TrancheOrdre"], (string)row.Values["_Tranche"]))],
                Note = "Factures non soldées à la date de situation : seuls les règlements datés jusqu'à cette date sont déduits. Ancienneté calculée sur l'échéance.",
                LoadAsync = OutstandingAsync
            },
            WithholdingTax => new ReportDefinition
            {
                Key = key,
                Title = customer ? "TVA retenue à la source – clients" : "TVA retenue à la source – fournisseurs",
                TemplateName = "EtatTvaRetenueSource",
                Columns =
                [
                    Type, Number, Date, Third,
                    new ReportColumn("Ice", "ICE", ReportFormat.Text, 130, false),
                    Amount("Ht", "Total HT"), Amount("Tva", "TVA"),
                    new ReportColumn("Taux", "Taux RAS %", ReportFormat.Percent, 85, false),
                    Amount("Retenue", "TVA retenue"), Amount("Ttc", "Total TTC"),
                    Amount("NetAPayer", "Net à payer")
                ],
                Dimensions = [Detail, ByThird, ByCommercial, ByMonth],
                Note = "Factures et avoirs validés soumis à une retenue à la source sur la TVA.",
                LoadAsync = (service, filter, token) => InvoicesAsync(service, filter, InvoicesReportScope.WithholdingTax, token)
            },
            Payments => new ReportDefinition
            {
                Key = key,
                Title = customer ? "Règlements clients" : "Règlements fournisseurs",
                // Every validated payment and advance, with the part
                // allocated to invoices.
                TemplateName = "EtatReglements",
                AllowsProductFilter = false,
                Columns =
                [
                    Number, Date, new ReportColumn("Nature", "Nature", ReportFormat.Text, 90, false), Third, Commercial,
                    new ReportColumn("Mode", "Mode", ReportFormat.Text, 120, false),
                    new ReportColumn("Reference", "Référence", ReportFormat.Text, 120, false),
                    new ReportColumn("Echeance", "Échéance", ReportFormat.Date, 95, false),
                    Amount("Montant", "Montant"), Amount("Impute", "Imputé"), Amount("Reste", "Non imputé")
                ],
                Dimensions =
                [
                    Detail, ByThird, ByCommercial,
                    new ReportDimension("Method", "Mode de règlement", row => Text(row, "_Mode", "(Sans mode)")),
                    ByMonth
                ],
                Note = "Règlements et avances validés ; le commercial est celui du tiers.",
                LoadAsync = PaymentsAsync
            },
            _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Unknown report.")
        };
    }

    /// <summary>
    /// These column instances are shared by several definitions. Their first argument is the
    /// dictionary key each loader must write, and the second is the header shown on screen.
    /// </summary>
    private static readonly ReportColumn Type = new("Type", "Type", ReportFormat.Text, 120, false);
    private static readonly ReportColumn Number = new("Numero", "Numéro", ReportFormat.Text, 115, false);
    private static readonly ReportColumn Date = new("Date", "Date", ReportFormat.Date, 95, false);
    private static readonly ReportColumn Third = new("Tiers", "Tiers", ReportFormat.Text, 220, false);
    private static readonly ReportColumn Commercial = new("Commercial", "Commercial", ReportFormat.Text, 140, false);
    private static readonly ReportColumn ProductCode = new("CodeArticle", "Code article", ReportFormat.Text, 110, false);
    private static readonly ReportColumn Designation = new("Designation", "Désignation", ReportFormat.Text, 230, false);
    private static readonly ReportColumn UnitPrice = new("PrixUnitaire", "PU HT", ReportFormat.Amount, 100, false);
    /// <summary>
    /// Every quantity column uses the key "Quantite" and only the header varies, so a definition
    /// can hold at most one of them. Each loader writes its own quantity (ordered, sold) under that
    /// key. Amount columns take their key per call, which lets one definition show several amounts.
    /// </summary>
    private static ReportColumn Quantity(string header) => new("Quantite", header, ReportFormat.Quantity, 100, true);
    private static ReportColumn Amount(string key, string header) => new(key, header, ReportFormat.Amount, 115, true);

    // The first value is the group key, the second the displayed label.
    // Empty values group under U+FFFF, which sorts after real data.
    private static (string Key, string Label) Text(ReportRow row, string key, string empty) =>
        row.Values.TryGetValue(key, out var value) && value is string text && text.Length > 0
            ? (text, text)
            : ("\uFFFF", empty);

    /// <summary>
    /// Supplies French month names for the ByMonth label, independent of the machine's culture.
    /// </summary>
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Detail is the only dimension built without a key selector; every other dimension derives a
    /// group from the row.
    /// </summary>
    private static readonly ReportDimension Detail = new("Detail", "Détail", null);

    /// <summary>
    /// Loaders fill "_Tiers" as code, dash, name, so two third parties with the same name still
    /// form separate groups. CommissionsAsync is the exception and writes the name alone.
    /// </summary>
    private static readonly ReportDimension ByThird = new("Third", "Tiers",
        row => Text(row, "_Tiers", "(Sans tiers)"));

    /// <summary>
    /// Only LinesAsync and BacklogAsync write "_Article", and only their definitions list
    /// ByProduct. Any row without the key still falls into the "(Sans article)" group through Text.
    /// </summary>
    private static readonly ReportDimension ByProduct = new("Product", "Article",
        row => Text(row, "_Article", "(Sans article)"));

    /// <summary>
    /// "_Famille" holds the family name as-is. A null or empty family name goes to the "(Sans
    /// famille)" group, which sorts after the named families because of the U+FFFF key.
    /// </summary>
    private static readonly ReportDimension ByFamily = new("Family", "Famille",
        row => Text(row, "_Famille", "(Sans famille)"));

    /// <summary>
    /// Every loader writes "_Commercial". For payments it holds the commercial attached to the
    /// third party, as the Payments note states.
    /// </summary>
    private static readonly ReportDimension ByCommercial = new("Commercial", "Commercial",
        row => Text(row, "_Commercial", "(Sans commercial)"));

    // Key sorts chronologically (yyyy-MM); label is title-cased month-year.
    private static readonly ReportDimension ByMonth = new("Month", "Mois",
        row =>
        {
            // Every loader stores "Date" as a DateTime at midnight, so this cast holds for each
            // row. A row without that key would throw KeyNotFoundException here.
            var date = (DateTime)row.Values["Date"];
            var label = date.ToString("MMMM yyyy", French);
            // The invariant "yyyy-MM" key sorts chronologically as plain text, whereas French
            // month names would sort alphabetically. For March, the label starts "mars" and is
            // upper-cased to "Mars", and the key ends in "-03". The label is never empty, so
            // label[0] is always valid.
            return (date.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                char.ToUpper(label[0], French) + label[1..]);
        });

    /// <remarks>One row per ordered or invoiced document line.</remarks>
    private static async Task<IReadOnlyList<ReportRow>> LinesAsync(
        IReportService service, ReportFilter filter, DocumentLinesReportSource source, CancellationToken cancellationToken)
    {
        // The source argument picks the lines: OrderBook for validated orders, Invoiced for
        // invoices and credit notes. One mapping serves all three line reports, so each row also
        // carries keys that a given definition never displays, such as "Cout" on an order-book
        // row.
        IReadOnlyList<DocumentLineReportRowDto> lines =
            await service.GetDocumentLinesAsync(new GetDocumentLinesReportQuery(filter, source), cancellationToken);
        var rows = new List<ReportRow>();
        // Each DTO becomes exactly one row, which also carries DocumentId and DocumentType. "Type"
        // uses DocumentTexts.TypeLabel, so only the Sales definition, which has a Type column,
        // shows it.
        rows.AddRange(lines.Select(line => new ReportRow(new Dictionary<string, object?>
        {
            ["Type"] = DocumentTexts.TypeLabel(line.DocumentType),
            ["Numero"] = line.Number,
            ["Date"] = line.Date.ToDateTime(TimeOnly.MinValue),
            ["Tiers"] = line.ThirdName,
            ["Commercial"] = line.CommercialName,
            ["CodeArticle"] = line.ProductCode,
            ["Designation"] = line.Designation,
            ["Famille"] = line.FamilyName,
            ["Quantite"] = line.Quantity,
            ["PrixUnitaire"] = line.UnitPrice,
            ["MontantHt"] = line.WithoutTaxAmount,
            ["Cout"] = line.CostAmount,
            ["Marge"] = line.Margin,
            ["_Tiers"] = line.ThirdCode + " — " + line.ThirdName,
            ["_Article"] = line.ProductCode + " — " + line.Designation,
            ["_Famille"] = line.FamilyName,
            ["_Commercial"] = line.CommercialName
        }, line.DocumentId, line.DocumentType)));
        return rows;
    }

    /// <summary>
    /// "Quantite" holds the ordered quantity so that the shared Quantity column reads it.
    /// Delivered, remaining and remaining amount use the Backlog-only keys declared in its columns.
    /// </summary>
    private static async Task<IReadOnlyList<ReportRow>> BacklogAsync(
        IReportService service, ReportFilter filter, CancellationToken cancellationToken)
    {
        IReadOnlyList<OrderBacklogRowDto> backlog =
            await service.GetOrderBacklogAsync(new GetOrderBacklogQuery(filter), cancellationToken);
        var rows = new List<ReportRow>();
        rows.AddRange(backlog.Select(row => new ReportRow(new Dictionary<string, object?>
        {
            ["Numero"] = row.Number,
            ["Date"] = row.Date.ToDateTime(TimeOnly.MinValue),
            ["Tiers"] = row.ThirdName,
            ["Commercial"] = row.CommercialName,
            ["CodeArticle"] = row.ProductCode,
            ["Designation"] = row.Designation,
            ["Statut"] = DocumentTexts.StatusLabel(row.Status, row.DocumentType),
            ["Quantite"] = row.Ordered,
            ["Livree"] = row.Delivered,
            ["Reste"] = row.Remaining,
            ["MontantReste"] = row.RemainingAmount,
            ["_Tiers"] = row.ThirdCode + " — " + row.ThirdName,
            ["_Article"] = row.ProductCode + " — " + row.Designation,
            ["_Famille"] = row.FamilyName,
            ["_Commercial"] = row.CommercialName
        }, row.DocumentId, row.DocumentType)));
        return rows;
    }

    /// <remarks>The commissions report always reads the client side.</remarks>
    private static async Task<IReadOnlyList<ReportRow>> CommissionsAsync(
        IReportService service, ReportFilter filter, CancellationToken cancellationToken)
    {
        // Forces the Customer side whatever side the screen passed. Using `with` copies the filter
        // and leaves the caller's instance unchanged.
        IReadOnlyList<CommissionReportRowDto> commissions =
            await service.GetCommissionsAsync(new GetCommissionsReportQuery(filter with { Side = ThirdType.Customer }), cancellationToken);
        var rows = new List<ReportRow>();
        rows.AddRange(commissions.Select(row => new ReportRow(new Dictionary<string, object?>
        {
            ["Numero"] = row.Number,
            ["Date"] = row.Date.ToDateTime(TimeOnly.MinValue),
            ["Tiers"] = row.ThirdName,
            ["Commercial"] = row.CommercialName,
            ["CodeArticle"] = row.ProductCode,
            ["Designation"] = row.Designation,
            ["Famille"] = row.FamilyName,
            ["Base"] = row.BaseAmount,
            ["Taux"] = row.Rate,
            ["Commission"] = row.Commission,
            ["Paye"] = Math.Round(row.PaidRatio * 100, 1),
            ["CommissionEncaissee"] = row.CollectedCommission,
            ["_Tiers"] = row.ThirdName,
            ["_Famille"] = row.FamilyName,
            ["_Commercial"] = row.CommercialName
        }, row.DocumentId, row.DocumentType)));
        return rows;
    }

    /// <summary>
    /// The scope picks the invoice set (Invoicing or WithholdingTax) from one shared query, and
    /// both map rows through InvoiceValues. Their columns therefore differ while their dictionary
    /// keys are the same.
    /// </summary>
    private static async Task<IReadOnlyList<ReportRow>> InvoicesAsync(
        IReportService service, ReportFilter filter, InvoicesReportScope scope, CancellationToken cancellationToken)
    {
        IReadOnlyList<InvoiceReportRowDto> invoices =
            await service.GetInvoicesAsync(new GetInvoicesReportQuery(filter, scope), cancellationToken);
        var rows = new List<ReportRow>();
        rows.AddRange(invoices.Select(invoice => new ReportRow(InvoiceValues(invoice), invoice.DocumentId, invoice.DocumentType)));
        return rows;
    }

    /// <remarks>
    /// The situation at the requested date: every invoice or unallocated
    /// advance with a remaining balance there, aged in 30-day brackets from
    /// its due date. The remaining amount lands in one column per bracket
    /// (plus the age in days), so each bracket can be totalled, sorted or grouped.
    /// </remarks>
    private static async Task<IReadOnlyList<ReportRow>> OutstandingAsync(
        IReportService service, ReportFilter filter, CancellationToken cancellationToken)
    {
        // With no end date, the situation is taken at today's date. The filter is copied with To
        // set to this same date, so the server deducts payments up to exactly the date used for
        // ageing below. The filter's From value is passed through unchanged.
        DateOnly asOf = filter.To ?? DateOnly.FromDateTime(DateTime.Today);
        IReadOnlyList<InvoiceReportRowDto> outstanding = await service.GetInvoicesAsync(
            new GetInvoicesReportQuery(filter with { To = asOf }, InvoicesReportScope.Outstanding), cancellationToken);
        var rows = new List<ReportRow>();
        rows.AddRange(outstanding.Select(invoice =>
        {
            Dictionary<string, object?> values = InvoiceValues(invoice);
            // Counts the days past due at asOf and clamps at zero, so an invoice not yet due has
            // delay 0. For example, a due date 45 days before asOf gives 45, which lands in J60. A
            // delay of 30 stays in J30, and 31 moves to J60.
            int delay = Math.Max(0, asOf.DayNumber - invoice.DueDate.DayNumber);
            // Because of the clamp, the first arm only ever sees 0. The order strings are single
            // digits, so sorting them as text keeps the age brackets in order. The Age dimension
            // uses them as group keys and the labels as display text.
            var (column, order, label) = delay switch
            {
                <= 0 => ("NonEchu", "0", "Non échu"),
                <= 30 => ("J30", "1", "1 à 30 jours"),
                <= 60 => ("J60", "2", "31 à 60 jours"),
                <= 90 => ("J90", "3", "61 à 90 jours"),
                _ => ("Plus90", "4", "Plus de 90 jours")
            };
            values["Echeance"] = invoice.DueDate.ToDateTime(TimeOnly.MinValue);
            values["Retard"] = delay;
            // Every row gets all five bracket keys: RemainingAmount goes into its own bracket and
            // 0 into the others. Column totals therefore give per-bracket sums, and for each row
            // the brackets add up to "Reste".
            foreach (string bracket in new[] { "NonEchu", "J30", "J60", "J90", "Plus90" })
                values[bracket] = bracket == column ? invoice.RemainingAmount : 0m;
            values["_Tranche"] = label;
            values["_TrancheOrdre"] = order;
            // Unallocated advances are built without DocumentId and DocumentType, unlike invoices,
            // which keep both.
            return invoice.IsAdvance
                ? new ReportRow(values)
                : new ReportRow(values, invoice.DocumentId, invoice.DocumentType);
        }));
        return rows;
    }

    /// <summary>
    /// Returns a new dictionary on every call, so OutstandingAsync can add its keys without
    /// affecting other rows. It writes the keys for both the Invoicing and WithholdingTax columns
    /// ("Ice", "Taux"), and each definition shows only its own. Advances are typed "Règlement non
    /// imputé" instead of a document type label.
    /// </summary>
    private static Dictionary<string, object?> InvoiceValues(InvoiceReportRowDto invoice) => new()
    {
        ["Type"] = invoice.IsAdvance ? "Règlement non imputé" : DocumentTexts.TypeLabel(invoice.DocumentType),
        ["Numero"] = invoice.Number,
        ["Date"] = invoice.Date.ToDateTime(TimeOnly.MinValue),
        ["Tiers"] = invoice.ThirdName,
        ["Ice"] = invoice.Ice,
        ["Commercial"] = invoice.CommercialName,
        ["Ht"] = invoice.WithoutTaxAmount,
        ["Tva"] = invoice.VatAmount,
        ["Ttc"] = invoice.TotalAmount,
        ["Taux"] = invoice.RetentionRate,
        ["Retenue"] = invoice.RetentionAmount,
        ["NetAPayer"] = invoice.NetToPay,
        ["Regle"] = invoice.PaidAmount,
        ["Reste"] = invoice.RemainingAmount,
        ["_Tiers"] = invoice.ThirdCode + " — " + invoice.ThirdName,
        ["_Commercial"] = invoice.CommercialName
    };

    /// <summary>
    /// Payment rows are built without a document identity. "Reste" here means the part of the
    /// payment not yet allocated, not an invoice balance. "Echeance" stays null when the payment
    /// has no due date. "_Mode" feeds the Method dimension, where a missing or empty method groups
    /// under "(Sans mode)".
    /// </summary>
    private static async Task<IReadOnlyList<ReportRow>> PaymentsAsync(
        IReportService service, ReportFilter filter, CancellationToken cancellationToken)
    {
        IReadOnlyList<PaymentReportRowDto> payments =
            await service.GetPaymentsAsync(new GetPaymentsReportQuery(filter), cancellationToken);
        var rows = new List<ReportRow>();
        rows.AddRange(payments.Select(payment => new ReportRow(new Dictionary<string, object?>
        {
            ["Numero"] = payment.Number,
            ["Date"] = payment.Date.ToDateTime(TimeOnly.MinValue),
            ["Nature"] = payment.IsAdvance ? "Avance" : "Règlement",
            ["Tiers"] = payment.ThirdName,
            ["Commercial"] = payment.CommercialName,
            ["Mode"] = payment.MethodName,
            ["Reference"] = payment.Reference,
            ["Echeance"] = payment.DueDate?.ToDateTime(TimeOnly.MinValue),
            ["Montant"] = payment.Amount,
            ["Impute"] = payment.AllocatedAmount,
            ["Reste"] = payment.RemainingAmount,
            ["_Tiers"] = payment.ThirdCode + " — " + payment.ThirdName,
            ["_Commercial"] = payment.CommercialName,
            ["_Mode"] = payment.MethodName
        })));
        return rows;
    }
}
