using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Textes métier (français) partagés par les vues documents : libellés de type,
/// intitulés génériques, corps de mail, statuts — avec l'accord de genre (Facture/Commande
/// féminines, Devis/Bon masculins) comme l'imprimé.
/// </summary>
internal static class DocumentTexts
{
    /// <summary>Libellé d'un type de pièce, avec ses majuscules.</summary>
    public static string TypeLabel(DocumentType type) => type switch
    {
        DocumentType.Quotation => "Devis",
        DocumentType.CustomerOrder => "Commande client",
        DocumentType.GoodDelivery => "Bon de livraison",
        DocumentType.CustomerInvoice => "Facture",
        DocumentType.CustomerCreditNote => "Avoir",
        DocumentType.SupplierOrder => "Commande fournisseur",
        DocumentType.GoodReceipt => "Bon de réception",
        DocumentType.SupplierInvoice => "Facture fournisseur",
        DocumentType.SupplierCreditNote => "Avoir fournisseur",
        _ => type.ToString(),
    };

    /// <summary>« Nouveau devis » / « Nouvelle facture » — titre de fenêtre et de commande.</summary>
    public static string NewLabel(DocumentType type)
        => $"{(IsFeminine(type) ? "Nouvelle " : "Nouveau ")}{TypeLabel(type).ToLowerInvariant()}";

    /// <summary>Objet du mail d'envoi.</summary>
    public static string MailSubject(DocumentType type, string number, string company)
        => string.IsNullOrWhiteSpace(company)
            ? $"{TypeLabel(type)} {number}"
            : $"{TypeLabel(type)} {number} – {company}";

    /// <summary>Corps du mail d'envoi : « … notre facture n° … du … d'un montant de … TTC ».</summary>
    public static string MailBody(DocumentType type, string number, DateTime? date, decimal total, string currency, string company)
    {
        var designation = type switch
        {
            DocumentType.Quotation => "notre devis",
            DocumentType.CustomerOrder => "notre confirmation de commande",
            DocumentType.GoodDelivery => "notre bon de livraison",
            DocumentType.CustomerInvoice => "notre facture",
            DocumentType.CustomerCreditNote => "notre avoir",
            DocumentType.SupplierOrder => "notre bon de commande",
            DocumentType.GoodReceipt => "notre bon de réception",
            DocumentType.SupplierCreditNote => "l'avoir",
            _ => "la facture",
        };
        var when = date.HasValue ? $" du {date:dd/MM/yyyy}" : string.Empty;

        return $"Bonjour,\n\n" +
            $"Veuillez trouver ci-joint {designation} n° {number}{when}, d'un montant de {total:N2} {currency} TTC.\n\n" +
            $"Nous restons à votre disposition pour toute question.\n\nCordialement,\n{company}".TrimEnd();
    }

    /// <summary>En-tête de la ligne « montant en toutes lettres » (voir <c>AmountInWordsFormatter</c>).</summary>
    public static string AmountInWordsIntro(DocumentType type)
        => IsFeminine(type)
            ? $"Arrêtée la présente {TypeLabel(type).ToLowerInvariant()} à la somme de"
            : $"Arrêté le présent {TypeLabel(type).ToLowerInvariant()} à la somme de";

    /// <summary>Statut d'une pièce, accordé au type (« Validé », « Validée », « Payé », « Payée »…).</summary>
    public static string StatusLabel(DocumentStatus status, DocumentType type)
    {
        var feminine = IsFeminine(type) ? "e" : string.Empty;
        return status switch
        {
            DocumentStatus.Draft => "Brouillon",
            DocumentStatus.Validated => $"Validé{feminine}",
            DocumentStatus.Transferred => $"Transféré{feminine}",
            DocumentStatus.PartiallyPaid => $"Payé{feminine} en partie",
            DocumentStatus.Paid => DocumentTypeRules.IsCreditNote(type) ? "Remboursé" : $"Payé{feminine}",
            DocumentStatus.Cancelled => $"Annulé{feminine}",
            DocumentStatus.Accepted => "Accepté",
            DocumentStatus.Rejected => "Refusé",
            DocumentStatus.PaidByCredit => "Avoir émis",
            _ => status.ToString(),
        };
    }

    /// <summary>Nom d'une option de filtre de statut, toutes pièces confondues (signalétique de la liste).</summary>
    public static string StatusFilterLabel(DocumentStatus status) => status switch
    {
        DocumentStatus.Draft => "Brouillons",
        DocumentStatus.Validated => "Validés",
        DocumentStatus.Transferred => "Transférés",
        DocumentStatus.PartiallyPaid => "Payés en partie",
        DocumentStatus.Paid => "Payés",
        DocumentStatus.Cancelled => "Annulés",
        DocumentStatus.Accepted => "Devis acceptés",
        DocumentStatus.Rejected => "Devis refusés",
        DocumentStatus.PaidByCredit => "Factures avec avoir",
        _ => status.ToString(),
    };

    /// <summary>Rendu du type de pièce genré (« Le devis a été validé », « Annuler la commande… »).</summary>
    private static bool IsFeminine(DocumentType type) => type is
        DocumentType.CustomerOrder or DocumentType.CustomerInvoice or DocumentType.SupplierOrder or DocumentType.SupplierInvoice;
}

/// <summary>Libellé d'affichage du statut d'un <c>DashboardDocumentDto</c>, pièce par pièce.</summary>
public sealed class DocumentStatusLabelConverter : System.Windows.Data.IValueConverter
{
    public static DocumentStatusLabelConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not Application.Dto.DashboardDocumentDto d)
        {
            return string.Empty;
        }
        return DocumentTexts.StatusLabel(d.Status, d.Type);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
