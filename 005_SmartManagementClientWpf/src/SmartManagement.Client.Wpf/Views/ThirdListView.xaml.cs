/*
 * Code-behind of the paged customer or supplier list. It answers the view model's
 * template-download and import requests with save and open dialogs, forwards grid selection and
 * column sorting to the view model and its pager, opens a row on double-click and exports the list
 * to Excel. An import reads the chosen file through the view model and, when that yields a
 * preview, shows it in a modal import window owned by this view's window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.ViewModels;
using SmartManagement.Client.Wpf.Views.Controls;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Clients ou fournisseurs : liste paginée, export Excel et import depuis le gabarit.</summary>
public partial class ThirdListView : UserControl
{
    private readonly ThirdListViewModel _viewModel;

    public ThirdListView(ThirdListViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        viewModel.TemplateDownloadRequested += async (_, _) =>
        {
            var dialog = new SaveFileDialog
            {
                Title = "Enregistrer le gabarit d'import",
                FileName = $"Import {viewModel.Title.ToLowerInvariant()}.xlsx",
                Filter = "Classeur Excel (*.xlsx)|*.xlsx",
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
                await _viewModel.SaveTemplateAsync(dialog.FileName);
        };
        viewModel.ImportRequested += async (_, _) =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Importer " + viewModel.Title.ToLowerInvariant(),
                Filter = "Classeur Excel (*.xlsx)|*.xlsx",
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;
            // A null result means there is nothing to preview, so no window opens.
            if (await _viewModel.ReadImportFileAsync(dialog.FileName) is { } import)
                new ThirdImportWindow(import) { Owner = Window.GetWindow(this) }.ShowDialog();
        };
    }

    private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => _viewModel.SetSelection(ItemsGrid.SelectedItems.OfType<ThirdListItem>().ToList());

    private void ItemsGrid_Sorting(object sender, DataGridSortingEventArgs e)
        => PaginationSorting.Apply(ItemsGrid, e, _viewModel.Pager.Sort);

    private void ItemsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The event source can be any element inside the grid. ContainerFromElement climbs from it
        // to the enclosing row, and a click outside a row does nothing.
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
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            await _viewModel.ExportExcelAsync(dialog.FileName);
    }
}
