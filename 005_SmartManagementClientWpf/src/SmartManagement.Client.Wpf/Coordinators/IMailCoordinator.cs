using System.Windows;
using SmartManagement.Client.Wpf.Services.Mail;

namespace SmartManagement.Client.Wpf.Coordinators;

/// <summary>Fenêtres de la messagerie : paramètres du poste et rédaction d'un envoi.</summary>
public interface IMailCoordinator
{
    /// <summary>Ouvre les paramètres de messagerie de l'utilisateur.</summary>
    void EditSettings(Window? owner);

    /// <summary>
    /// Ouvre le message prérempli ; après l'envoi, <see cref="MailDraft.OnSent"/> reçoit les destinataires.
    /// Faux si le message n'est pas parti.
    /// </summary>
    Task<bool> ComposeAsync(MailDraft draft, Window? owner);
}
