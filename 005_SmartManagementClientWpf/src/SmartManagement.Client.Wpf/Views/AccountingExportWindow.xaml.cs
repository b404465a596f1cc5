/*
 * Code-behind for the accounting export dialog. It validates the view model, then runs the
 * asynchronous export, passing its own save-file dialog as the path chooser. Save and reset
 * buttons act on the account plan. All outcomes are reported in one status line, drawn in red for
 * errors and in the form text brush otherwise.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using SmartManagement.Client.Wpf.ViewModels.Accounting;

namespace SmartManagement.Client.Wpf.Views
{
    /// <summary>
    /// La boîte de dialogue de choix des fichiers, les messages de résultat, la
    /// validation des champs saisis — ce qui relève de l'écran, pas de la règle.
    /// </summary>
    public partial class AccountingExportWindow : Window
    {
        public AccountingExportWindow(AccountingExportViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // La fenêtre est plafonnée à la zone de travail de l'écran, pour que
            // les boutons d'export restent visibles.
            Rect workArea = SystemParameters.WorkArea;
            MaxHeight = workArea.Height;
            // For example, with a 1040-pixel work area and a 1100-pixel XAML height, the window
            // opens at 1000. A 700-pixel height stays 700, and the window can never grow past
            // 1040.
            Height = Math.Min(Height, workArea.Height - 40);
        }

        /// <summary>
        /// The cast assumes the DataContext is still the view model passed to the constructor.
        /// Replacing it would make every handler throw.
        /// </summary>
        private AccountingExportViewModel ViewModel => (AccountingExportViewModel)DataContext;

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            var erreur = ViewModel.Validate();
            if (erreur is not null)
            {
                Show(erreur, true);
                return;
            }

            // The button is disabled while the export runs so it cannot be started twice. The
            // finally block re-enables it after success, cancellation or failure.
            ExportButton.IsEnabled = false;
            Show("Calcul des écritures…", false);
            try
            {
                // The view model calls AskPath once it knows the file name. A null result means
                // the user cancelled the save dialog.
                var résultat = await ViewModel.ExportAsync(AskPath);
                if (résultat is null)
                {
                    // Enregistrement annulé : l'utilisateur garde la main sans message.
                    StatusText.Visibility = Visibility.Collapsed;
                    return;
                }
                Show(résultat, false);
            }
            catch (Exception ex)
            {
                // La trace technique reste pour le support.
                Serilog.Log.Error(ex, "Export comptable en échec");
                // GetBaseException shows the innermost cause, which is usually more useful than a
                // wrapping exception's message.
                Show("L'export a échoué : " + ex.GetBaseException().Message, true);
            }
            finally
            {
                ExportButton.IsEnabled = true;
            }
        }

        private void SaveAccounts_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var résultat = ViewModel.SaveAccounts();
                // SaveAccounts returns an error message on failure and null on success, so a
                // non-null result is shown as an error.
                if (résultat is not null) Show(résultat, true);
                else Show("Comptes enregistrés pour ce dossier.", false);
            }
            catch (Exception ex) when (ex is System.IO.IOException or
                                        UnauthorizedAccessException)
            {
                Show("Les comptes n'ont pas pu être enregistrés : " + ex.Message, true);
            }
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ResetAccounts();
            // ResetAccounts only changes the in-memory plan. The message reminds the user to save
            // so the default plan is kept.
            Show("Plan comptable par défaut remis : « Enregistrer les comptes » pour le garder.", false);
        }

        /// <summary>Boîte de choix du fichier. Retourne <c>null</c> si
        /// l'utilisateur annule.</summary>
        private string? AskPath(string nomFichier)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Enregistrer les écritures",
                FileName = nomFichier,
                DefaultExt = ".csv",
                Filter = "Fichier CSV (*.csv)|*.csv",
                AddExtension = true,
                OverwritePrompt = true,
            };
            // ShowDialog returns a nullable bool. Comparing it to true treats both false and null
            // as a cancel.
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }

        private void Show(string message, bool isError)
        {
            StatusText.Text = message;
            // The red brush is created on each call, while the normal colour comes from the
            // FormTextBrush resource. If that resource cannot be found, FindResource throws.
            StatusText.Foreground = isError
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26))
                : (System.Windows.Media.Brush)FindResource("FormTextBrush");
            StatusText.Visibility = Visibility.Visible;
        }
    }
}
