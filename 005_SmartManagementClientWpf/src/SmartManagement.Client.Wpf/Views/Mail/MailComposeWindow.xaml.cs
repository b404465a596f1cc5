/*
 * Lets the user finish and send a prefilled message. The constructor copies the draft into the
 * fields and shows the sender taken from the mail service settings. The send handler checks the
 * recipients and subject before calling SendAsync. Validation problems and send failures go to an
 * inline status text rather than a message box. On success the To recipients are kept in SentTo
 * and DialogResult is set to true, which closes the window. Attachments are sent from the draft's
 * paths, not from the list shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SmartManagement.Client.Wpf.Services.Mail;

namespace SmartManagement.Client.Wpf.Views.Mail;

/// <summary>
/// Rédaction d'un document par courrier électronique : le message est prérempli,
/// il reste à saisir les destinataires.
/// </summary>
public partial class MailComposeWindow : Window
{
    private readonly IMailService _mail;
    /// <summary>
    /// Full attachment paths kept from the draft; the on-screen list shows only file names.
    /// </summary>
    private readonly IReadOnlyList<string> _attachments;

    /// <summary>Destinataires auxquels le message est parti, pour la trace.</summary>
    public IReadOnlyList<string> SentTo { get; private set; } = Array.Empty<string>();

    public MailComposeWindow(IMailService mail, MailDraft draft)
    {
        InitializeComponent();
        _mail = mail;
        _attachments = draft.Attachments;

        MailSettings settings = mail.Settings;
        // With a blank sender name only the address is shown, otherwise the format is "Name
        // <address>".
        FromText.Text = "De : " + (string.IsNullOrWhiteSpace(settings.SenderName)
            ? settings.SenderAddress
            : settings.SenderName + " <" + settings.SenderAddress + ">");

        ToBox.Text = draft.To ?? string.Empty;
        SubjectBox.Text = draft.Subject;
        BodyBox.Text = draft.Body;
        AttachmentList.ItemsSource = draft.Attachments.Select(System.IO.Path.GetFileName).ToList();
        // Focus goes to the To box when it is empty, otherwise to the body.
        Loaded += (_, _) => (string.IsNullOrWhiteSpace(ToBox.Text) ? ToBox : BodyBox).Focus();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<string> to = MailService.SplitAddresses(ToBox.Text);
        IReadOnlyList<string> cc = MailService.SplitAddresses(CcBox.Text);

        if (to.Count == 0)
        {
            Show("Saisissez au moins un destinataire.");
        }
        else if (to.Concat(cc).FirstOrDefault(address => !MailService.IsValidAddress(address)) is { } bad)
        {
            Show("L'adresse « " + bad + " » n'est pas valide.");
        }
        else if (string.IsNullOrWhiteSpace(SubjectBox.Text))
        {
            Show("Saisissez l'objet du message.");
        }
        else
        {
            SendButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            SendButton.Content = "Envoi…";
            StatusText.Visibility = Visibility.Collapsed;

            try
            {
                await _mail.SendAsync(new OutgoingMail(to, cc, SubjectBox.Text.Trim(), BodyBox.Text,
                    _attachments, CopyBox.IsChecked == true));
                SentTo = to;
                // Setting DialogResult closes the window, and this only works when the window was
                // opened with ShowDialog.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Envoi d'e-mail échoué : {Subject}", SubjectBox.Text);
                Show("Le message n'a pas pu être envoyé : " + ex.GetBaseException().Message);
            }
            finally
            {
                // These lines run after success too, so the buttons and label are always restored.
                SendButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                SendButton.Content = "Envoyer";
            }
        }
    }

    private void Show(string message)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }
}
