/*
 * Writes a generated report's bytes to a path built by AppPaths, then asks the user whether to
 * open it. Depending on the answer, it opens the file with the shell, stops, or shows a save
 * dialog, copies the file to the chosen place and opens that copy. OpenDocument opens an existing
 * path, or shows a warning when the path is blank or missing.
 */
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using Mitenia.Sdk.Reporting.Wpf;

namespace SmartManagement.Client.Wpf.Services;

public static class ReportSaveAndOpen
{
    public static void OpenOrSave(ReportDocument document)
    {
        // Any format other than Pdf or Xlsx is handled as a ZIP archive, and the filter switch
        // below must map formats the same way so that the dialog's extension and filter agree.
        var extension = document.Format switch
        {
            ReportFormat.Pdf => ".pdf",
            ReportFormat.Xlsx => ".xlsx",
            _ => ".zip"
        };

        var filter = document.Format switch
        {
            ReportFormat.Pdf => "Documents PDF (*.pdf)|*.pdf",
            ReportFormat.Xlsx => "Classeurs Excel (*.xlsx)|*.xlsx",
            _ => "Archives ZIP (*.zip)|*.zip"
        };

        var path = AppPaths.CreateReportPath(document.FileName, extension);
        // The file is written before the question is asked, so it stays at path even when the user
        // cancels or picks another location.
        File.WriteAllBytes(path, document.Content);

        var answer = WpfMessageService.Confirm(
            $"{document.FileName} a été généré. Ouvrir le document maintenant ?\n\nNon : choisir un emplacement.",
            "Sortie rapport");
        if (answer == MessageBoxResult.Yes)
        {
            // UseShellExecute = true makes the OS open the file with the program registered for
            // its extension instead of trying to run it as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return;
        }
        // Any answer other than Yes or Cancel, such as No, falls through to the save dialog.
        if (answer == MessageBoxResult.Cancel)
            return;

        var dialog = new SaveFileDialog { FileName = document.FileName, Filter = filter, DefaultExt = extension, AddExtension = true };
        if (dialog.ShowDialog() != true)
            return;

        // overwrite: true lets the copy replace a file the user picked in the dialog; without it,
        // File.Copy throws when that file already exists.
        File.Copy(path, dialog.FileName, overwrite: true);
        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
    }

    public static void OpenDocument(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            WpfMessageService.Warning("Le fichier rapport attendu est introuvable.");
            return;
        }

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
