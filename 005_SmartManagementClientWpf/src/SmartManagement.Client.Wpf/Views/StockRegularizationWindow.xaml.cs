using System.Windows;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Inventaire importé : confrontation des quantités relevées au stock, puis régularisation.</summary>
public partial class StockRegularizationWindow : Window
{
    public StockRegularizationWindow(StockRegularizationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }
}
