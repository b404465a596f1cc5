/*
 * Gives the view model two callbacks so it can open the exercise dialog and ask yes/no questions
 * without knowing about windows. Both report true only on a true dialog result or a Yes answer,
 * owned by the window hosting this view.
 */
using System.Windows;
using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Exercices du dossier : la vue fournit au modèle ses boîtes de dialogue.</summary>
public partial class ExerciceListView : UserControl
{
    public ExerciceListView(ExerciceListViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.ShowDialog = dialog => new ExerciceDialogWindow(dialog) { Owner = Window.GetWindow(this) }.ShowDialog() == true;
        viewModel.Confirm = (message, title) => MessageBox.Show(Window.GetWindow(this)!, message, title,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }
}
