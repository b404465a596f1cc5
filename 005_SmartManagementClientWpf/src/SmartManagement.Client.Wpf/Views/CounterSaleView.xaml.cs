using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Vente au comptoir : lecture des codes-barres, encaissement et ticket.</summary>
public partial class CounterSaleView : UserControl
{
    public CounterSaleView(CounterSaleViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
