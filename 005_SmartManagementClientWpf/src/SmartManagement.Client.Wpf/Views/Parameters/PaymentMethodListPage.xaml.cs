/*
 * Code-behind for the payment method list: a delete click runs the view model's delete command,
 * asking for confirmation only for saved rows.
 */
using System.Windows;
using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Views.Parameters;

public partial class PaymentMethodListPage : UserControl
{
    public PaymentMethodListPage()
    {
        InitializeComponent();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Any failed check, including a command that refuses the row, ends the click silently.
        if (DataContext is not PaymentMethodListViewModel vm
            || sender is not Button button
            || button.DataContext is not Models.PaymentMethodRow row
            || !vm.DeleteCommand.CanExecute(row))
        {
            return;
        }

        if (!row.IsNew && !ParameterDialogs.ConfirmDelete(this, row.Name))
        {
            return;
        }

        vm.DeleteCommand.Execute(row);
    }
}
