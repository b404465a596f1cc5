/*
 * Turns print templates into previews or mail attachments for the screens, wrapping each rendering
 * in the busy indicator and turning any failure into a logged warning plus an error notification
 * instead of an exception. The simple preview hands everything to the print service. The richer
 * overload renders the named templates itself on a worker thread into HTML files in a fresh
 * temporary folder. It then either shows each report or passes the file paths to the mail
 * coordinator as extra attachments.
 */
using System.IO;
using System.Windows;
using Mitenia.Sdk.Reporting;
using Mitenia.Sdk.Reporting.Html;
using Mitenia.Sdk.Reporting.Wpf;
using Serilog;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Mail;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Services.Printing;

namespace SmartManagement.Client.Wpf.Coordinators;

/// <summary>
/// Aperçus et envois des écrans : le service d'impression rend les modèles, l'attente est signalée
/// pendant le rendu, et un échec est annoncé à l'utilisateur plutôt que de remonter à l'écran.
/// </summary>
public sealed class PrintCoordinator(
    IPrintService print, IBusyService busy, IMailCoordinator mailCoordinator, INotificationService notifications) : IPrintCoordinator
{
    public IBusyService Busy => busy;

    public string Currency => print.Currency;

    public string TemplatesFolder => print.TemplatesFolder;

    public async Task PreviewAsync(string title, IDictionary<string, object?> data, params string[] templateNames)
    {
        // The busy scope lasts until the method returns, so it also covers the failure notice.
        using var working = busy.Begin("Préparation de l'aperçu…");
        try
        {
            await print.PreviewAsync(title, data, templateNames);
        }
        catch (Exception ex)
        {
            Fail(title, ex);
        }
    }

    public async Task PreviewAsync(string title, IDictionary<string, object?> data, MailDraft mail, bool openMailClient,
        IReadOnlyList<string> additionalDocuments)
    {
        List<(string Path, HtmlReport Report)> documents;
        // The block closes the busy scope before previews or the compose window open, so the
        // indicator does not stay on while the user works in those windows.
        using (busy.Begin(openMailClient ? "Préparation du message…" : "Préparation de l'aperçu…"))
        {
            try
            {
                // Rendering and file writing run off the UI thread; when no template is found,
                // Render throws, and that lands in Fail like any other error.
                documents = await Task.Run(() => Render(title, data, additionalDocuments));
            }
            catch (Exception ex)
            {
                Fail(title, ex);
                return;
            }
        }

        if (!openMailClient)
        {
            foreach (var document in documents)
                ReportPreview.Show(document.Report, ActiveWindow, null);
            return;
        }

        try
        {
            // The with expression copies the draft, keeping its own attachments and adding the
            // rendered HTML paths after them; the caller's draft is not changed.
            await mailCoordinator.ComposeAsync(mail with { Attachments = [.. mail.Attachments, .. documents.Select(d => d.Path)] }, ActiveWindow);
        }
        catch (Exception ex)
        {
            Fail(title, ex);
        }
    }

    /// <summary>Rend chaque modèle trouvé et le pose dans un fichier HTML du dossier temporaire, à joindre au message.</summary>
    private List<(string Path, HtmlReport Report)> Render(string title, IDictionary<string, object?> data, IReadOnlyList<string> templateNames)
    {
        PrintTemplates.EnsureDefaults(print.TemplatesFolder);
        var reports = new ReportService(new ReportOptions { TemplatesFolder = print.TemplatesFolder });
        // A new GUID-named subfolder per call stops two renderings with the same title from
        // overwriting each other's files.
        var folder = Path.Combine(Path.GetTempPath(), "SmartManagement", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Drops every character that is invalid in a file name, e.g. the title "Facture 12/3"
        // becomes "Facture 123".
        var fileName = string.Concat(title.Split(Path.GetInvalidFileNameChars()));
        var documents = new List<(string, HtmlReport)>();
        foreach (var name in templateNames)
        {
            // A name with no template is skipped; only finding none at all is an error, raised
            // below.
            if (reports.FindTemplate(name) is not { } template) continue;
            var report = reports.Render(template, data, title);
            // The first template found takes the bare title as file name, and later ones add their
            // template name, e.g. title "Devis" with templates "A" and "B" gives "Devis.html" then
            // "Devis (B).html".
            var path = Path.Combine(folder, (documents.Count == 0 ? fileName : $"{fileName} ({name})") + ".html");
            File.WriteAllText(path, report.Html);
            documents.Add((path, report));
        }

        return documents.Count > 0
            ? documents
            : throw new FileNotFoundException(
                $"Aucun modèle « {string.Join(" » ou « ", templateNames)} » dans {print.TemplatesFolder}.");
    }

    private void Fail(string title, Exception ex)
    {
        Log.Warning(ex, "Aperçu impossible : {Title}", title);
        notifications.Error("Le document n'a pas pu être préparé : " + ex.GetBaseException().Message, title);
    }

    /// <summary>Fenêtre active de l'application, propriétaire des fenêtres ouvertes ici.</summary>
    internal static Window? ActiveWindow =>
        System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? System.Windows.Application.Current?.MainWindow;
}
