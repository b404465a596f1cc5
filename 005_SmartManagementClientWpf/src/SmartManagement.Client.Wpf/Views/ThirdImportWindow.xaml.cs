using System.Windows;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Aperçu d'un fichier de clients ou de fournisseurs avant import : la fenêtre se ferme à la demande du modèle.</summary>
public partial class ThirdImportWindow : Window
{
    public ThirdImportWindow(ThirdImportViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }
}
