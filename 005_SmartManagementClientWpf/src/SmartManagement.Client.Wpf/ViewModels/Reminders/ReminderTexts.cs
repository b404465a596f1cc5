using System.Globalization;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.ViewModels.Reminders;

/// <summary>
/// The wording of the three collection reminder levels: the combo label, the
/// letter heading, the intro and closing sentences (printed), and the e-mail to
/// the client.
/// </summary>
public static class ReminderTexts
{
    /// <summary>Combo label, e.g. "2 – Relance ferme".</summary>
    public static string LevelLabel(int level) => level switch
    {
        1 => "1 – Relance amiable",
        2 => "2 – Relance ferme",
        _ => "3 – Mise en demeure"
    };

    /// <summary>Heading of the letter.</summary>
    public static string Title(int level) => level switch
    {
        1 => "Rappel de factures échues",
        2 => "Deuxième relance – factures impayées",
        _ => "Mise en demeure de payer"
    };

    /// <summary>The opening paragraph.</summary>
    public static string Introduction(int level, DateOnly? lastReminder) => level switch
    {
        1 => "Sauf erreur ou omission de notre part, les factures ci-dessous restent impayées à ce jour. Nous vous remercions de bien vouloir procéder à leur règlement dans les meilleurs délais.",
        2 => $"Malgré notre précédent rappel{(lastReminder is { } d ? $" du {d:dd/MM/yyyy}" : string.Empty)}, les factures ci-dessous restent impayées. Nous vous prions de régulariser votre situation sous huit jours.",
        // Level 3: the mise en demeure proper.
        _ => "Malgré nos relances restées sans effet, les factures ci-dessous demeurent impayées. Par la présente, nous vous mettons en demeure de nous régler la somme indiquée dans un délai de huit jours à compter de sa réception.",
    };

    /// <summary>The closing sentence, from the amicable offer to the threat of
    /// litigation.</summary>
    public static string Conclusion(int level) => level switch
    {
        1 => "Si votre règlement a été effectué entre-temps, nous vous prions de ne pas tenir compte de ce courrier.",
        2 => "Si votre règlement nous est parvenu entre-temps, merci de ne pas tenir compte de ce courrier. Nous restons à votre disposition pour toute question.",
        _ => "À défaut de règlement dans ce délai, nous nous verrons contraints d'engager une procédure de recouvrement, sans autre avis de notre part.",
    };

    /// <summary>The e-mail subject line; the optional company is added like the
    /// other document subjects.</summary>
    public static string MailSubject(int level, string? company) =>
        (level switch
        {
            1 => "Rappel : factures échues",
            2 => "Deuxième relance : factures impayées",
            _ => "Mise en demeure de payer"
        }) +
        (string.IsNullOrWhiteSpace(company) ? string.Empty : " – " + company);

    /// <summary>The e-mail body: the same paragraphs, the invoice breakdown
    /// as plain lines.</summary>
    public static string MailBody(int level, ReminderCandidateDto candidate, string currency, string? company)
    {
        var culture = CultureInfo.CurrentCulture;
        var lines = string.Join("\n", candidate.Invoices.Select(i =>
            $"  • {i.Number} du {i.Date:dd/MM/yyyy}, échue le {i.DueDate:dd/MM/yyyy} : {i.RemainingAmount.ToString("N2", culture)} {currency}"));
        return $"""
            Bonjour,

            {Introduction(level, candidate.LastReminderDate)}

            {lines}

            Total restant dû : {candidate.OverdueAmount.ToString("N2", culture)} {currency}

            {Conclusion(level)}

            Vous trouverez le détail en pièce jointe.

            Cordialement,
            {company}
            """.TrimEnd();
    }
}
