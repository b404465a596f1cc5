/*
 * Code-behind for the commission rate list, whose only logic is confirming a row deletion before
 * the view model's delete command runs.
 */
using System.Windows;
using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Views.Parameters;

public partial class CommissionRateListPage : UserControl
{
    public CommissionRateListPage()
    {
        InitializeComponent();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CommissionRateListViewModel vm
            || sender is not Button button
            || button.DataContext is not Models.CommissionRateRow row
            || !vm.DeleteCommand.CanExecute(row))
        {
            return;
        }

        // Unsaved rows (IsNew) are removed without asking; saved rows need a Yes answer first.
        if (!row.IsNew && !ParameterDialogs.ConfirmDelete(this, "ce taux de commission"))
        {
            return;
        }

        vm.DeleteCommand.Execute(row);
    }
}
