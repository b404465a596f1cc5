using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Fiche de la société du dossier ouvert.</summary>
public partial class CompanyCardView : UserControl
{
    public CompanyCardView(CompanyCardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
