using System.Windows;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Mail;
using SmartManagement.Client.Wpf.Views.Mail;

namespace SmartManagement.Client.Wpf.Coordinators;

/// <summary>
/// Messagerie des écrans. L'expéditeur proposé par défaut est le dossier ouvert (adresse et nom) ; une messagerie
/// pas encore paramétrée l'est avant la rédaction.
/// </summary>
public sealed class MailCoordinator(IMailService mail, IWorkspaceService workspace) : IMailCoordinator
{
    public void EditSettings(Window? owner)
    {
        var company = workspace.CurrentCompany;
        new MailSettingsWindow(mail, company?.Email, company?.Name) { Owner = owner }.ShowDialog();
    }

    public async Task<bool> ComposeAsync(MailDraft draft, Window? owner)
    {
        if (mail.Settings is null)
        {
            EditSettings(owner);
            if (mail.Settings is null) return false;
        }

        var window = new MailComposeWindow(mail, draft) { Owner = owner };
        if (window.ShowDialog() != true) return false;
        if (draft.OnSent is { } sent) await sent(window.SentTo);
        return true;
    }
}
