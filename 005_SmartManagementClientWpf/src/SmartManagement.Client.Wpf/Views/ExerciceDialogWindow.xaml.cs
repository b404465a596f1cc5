/*
 * Closes with a true result only when Validate returns null; any returned text is shown as the
 * error and the dialog stays open for correction.
 */
using System.Windows;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Ouverture ou clôture d'un exercice, avec le report éventuel des pièces en cours.</summary>
public partial class ExerciceDialogWindow : Window
{
    private readonly ExerciceDialogViewModel _viewModel;

    public ExerciceDialogWindow(ExerciceDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Validate() is { } error)
        {
            ErrorText.Text = error;
            // The error area stays hidden until the first failed validation.
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        DialogResult = true;
    }
}
