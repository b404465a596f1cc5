/*
 * Code-behind for a shared reference data list. When a view model is bound, it shows or hides the
 * rate column and sets that column's header. A delete click asks for confirmation on saved rows
 * before running the delete command.
 */
using System.Windows;
using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Views.Parameters;

public partial class ReferenceDataListPage : UserControl
{
    public ReferenceDataListPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every DataContext change, so the column follows whichever view model is bound; any
    /// other value is ignored and leaves the column as it was.
    /// </summary>
    private void Page_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not ReferenceDataListViewModel vm)
        {
            return;
        }

        RateColumn.Visibility = vm.HasRate ? Visibility.Visible : Visibility.Collapsed;
        RateColumn.Header = vm.RateHeader;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ReferenceDataListViewModel vm
            || sender is not Button button
            || button.DataContext is not Models.ReferenceDataRow row
            || !vm.DeleteCommand.CanExecute(row))
        {
            return;
        }

        // The confirmation names the row by Label, falling back to Code when the label is blank.
        if (!row.IsNew && !ParameterDialogs.ConfirmDelete(this, string.IsNullOrWhiteSpace(row.Label) ? row.Code : row.Label))
        {
            return;
        }

        vm.DeleteCommand.Execute(row);
    }
}
