/*
 * Code-behind for the warehouse list, confirming deletion of saved rows before the view model's
 * delete command runs.
 */
using System.Windows;
using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Views.Parameters;

public partial class WarehouseListPage : UserControl
{
    public WarehouseListPage()
    {
        InitializeComponent();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not WarehouseListViewModel vm
            || sender is not Button button
            || button.DataContext is not Models.WarehouseRow row
            || !vm.DeleteCommand.CanExecute(row))
        {
            return;
        }

        // The confirmation names the warehouse by Name, or by Code when the name is blank; new
        // rows skip it.
        if (!row.IsNew && !ParameterDialogs.ConfirmDelete(this, string.IsNullOrWhiteSpace(row.Name) ? row.Code : row.Name))
        {
            return;
        }

        vm.DeleteCommand.Execute(row);
    }
}
