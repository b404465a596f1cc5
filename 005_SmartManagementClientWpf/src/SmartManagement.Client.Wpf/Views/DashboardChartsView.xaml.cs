using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels.DashboardCharts;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Tableau de bord graphique : indicateurs de la période et graphiques, avec comparaison N-1.</summary>
public partial class DashboardChartsView : UserControl
{
    public DashboardChartsView(DashboardChartsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
