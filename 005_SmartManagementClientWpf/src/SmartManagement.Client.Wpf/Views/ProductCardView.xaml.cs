using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Fiche article : identité, prix et tarifs, stock par entrepôt, fiche technique.</summary>
public partial class ProductCardView : UserControl
{
    private readonly ProductCardViewModel _viewModel;

    public ProductCardView(ProductCardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
    }

    /// <summary>Les listes de référence sont relues à l'ouverture d'une liste déroulante.</summary>
    private void Lookup_DropDownOpened(object? sender, EventArgs e) => LookupRefresh.OnDropDownOpened(sender, e);

    private void BrowseImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Image de l'article",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tous les fichiers|*.*",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            _viewModel.ImagePath = dialog.FileName;
    }
}
