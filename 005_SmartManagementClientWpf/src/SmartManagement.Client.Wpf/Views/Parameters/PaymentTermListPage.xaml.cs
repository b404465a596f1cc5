/*
 * Code-behind for the payment term list: a delete click runs the view model's delete command after
 * confirmation for rows already saved.
 */
using System.Windows;
using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Views.Parameters;

public partial class PaymentTermListPage : UserControl
{
    public PaymentTermListPage()
    {
        InitializeComponent();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PaymentTermListViewModel vm
            || sender is not Button button
            || button.DataContext is not Models.PaymentTermRow row
            || !vm.DeleteCommand.CanExecute(row))
        {
            return;
        }

        // New rows are deleted at once; saved ones are named by Name in the confirmation.
        if (!row.IsNew && !ParameterDialogs.ConfirmDelete(this, row.Name))
        {
            return;
        }

        vm.DeleteCommand.Execute(row);
    }
}
