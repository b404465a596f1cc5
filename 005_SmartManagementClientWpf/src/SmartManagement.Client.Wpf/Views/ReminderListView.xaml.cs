using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels.Reminders;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Relances des clients dont des factures sont échues.</summary>
public partial class ReminderListView : UserControl
{
    public ReminderListView(ReminderListViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
