using System.Windows;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Aperçu d'un fichier d'articles avant import : la fenêtre se ferme à la demande du modèle.</summary>
public partial class ProductImportWindow : Window
{
    public ProductImportWindow(ProductImportViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }
}
