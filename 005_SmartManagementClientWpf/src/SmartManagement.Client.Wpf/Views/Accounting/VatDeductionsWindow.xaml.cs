/*
 * Window code-behind that passes all its work to the view model supplied to the constructor, which
 * becomes the DataContext. The compute button awaits ComputeAsync. The export button asks for a
 * target path with a save dialog and passes it to Export. Any exception from either step ends in a
 * warning box and is not propagated.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using SmartManagement.Client.Wpf.ViewModels.Accounting;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>
/// Relevé des déductions TVA : le relevé se calcule, puis on l'exporte en XML ou en ZIP
/// pour SIMPL-TVA.
/// </summary>
public partial class VatDeductionsWindow : Window
{
    public VatDeductionsWindow(VatDeductionsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Relies on the DataContext set in the constructor staying a VatDeductionsViewModel; any other
    /// value makes this cast throw.
    /// </summary>
    private VatDeductionsViewModel ViewModel => (VatDeductionsViewModel)DataContext;

    private async void Compute_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second computation from starting while one is awaited, and
        // the finally block re-enables it even when the computation fails.
        ComputeButton.IsEnabled = false;
        try
        {
            await ViewModel.ComputeAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Relevé des déductions en échec");
            // GetBaseException unwraps nested exceptions so that the box shows the innermost
            // message.
            MessageBox.Show(this, "Le relevé n'a pas pu être calculé : " + ex.GetBaseException().Message, Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ComputeButton.IsEnabled = true;
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Enregistrer le relevé des déductions",
            FileName = ViewModel.DefaultFileName,
            Filter = "Archive pour SIMPL-TVA (*.zip)|*.zip|Fichier XML (*.xml)|*.xml",
            AddExtension = true,
            OverwritePrompt = true
        };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
        // leaves without exporting.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            ViewModel.Export(dialog.FileName);
            MessageBox.Show(this,
                "Relevé enregistré :\n" + dialog.FileName + "\n\nÀ envoyer dans SIMPL-TVA › Envoi EDI.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Le fichier n'a pas pu être écrit : " + ex.GetBaseException().Message, Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
