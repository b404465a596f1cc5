/*
 * Connects the paged document grid to its view model. Row selection is pushed to the model as a
 * list, and sorting goes through PaginationSorting with the pager's sort. A double-click opens the
 * row under the pointer. Menu items and the Excel export call the model after checking CanExecute
 * where a command is used.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.ViewModels;
using SmartManagement.Client.Wpf.Views.Controls;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Pièces clients ou fournisseurs : liste paginée, création, règlement et facturation groupée.</summary>
public partial class DocumentListView : UserControl
{
    private readonly DocumentListViewModel _viewModel;

    public DocumentListView(DocumentListViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        // The third column's header comes from the view model and is set once, not bound.
        ThirdColumn.Header = viewModel.ThirdHeader;
    }

    private void NewType_Click(object sender, RoutedEventArgs e)
    {
        // Each menu item's Tag holds the document type passed to NewCommand.
        var type = ((MenuItem)sender).Tag;
        if (_viewModel.NewCommand.CanExecute(type))
            _viewModel.NewCommand.Execute(type);
    }

    private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => _viewModel.SetSelection(ItemsGrid.SelectedItems.OfType<DocumentListItem>().ToList());

    private void ItemsGrid_Sorting(object sender, DataGridSortingEventArgs e)
        => PaginationSorting.Apply(ItemsGrid, e, _viewModel.Pager.Sort);

    private void ItemsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement finds the row that holds the clicked element, so double-clicks on
        // headers or empty space open nothing.
        if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(ItemsGrid, source) is DataGridRow row
            && _viewModel.OpenCommand.CanExecute(row.Item))
            _viewModel.OpenCommand.Execute(row.Item);
    }

    private async void ExportExcel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exporter la liste vers Excel",
            FileName = _viewModel.ExportFileName,
            Filter = "Classeur Excel (*.xlsx)|*.xlsx",
        };
        // The suggested name comes from ExportFileName; cancelling the save dialog skips the
        // export.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            await _viewModel.ExportExcelAsync(dialog.FileName);
    }
}
