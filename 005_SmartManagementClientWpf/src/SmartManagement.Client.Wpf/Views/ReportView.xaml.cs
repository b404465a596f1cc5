/*
 * Shows a report grid whose columns are not declared in markup but rebuilt from the view model's
 * column list, once at construction and again whenever the view model raises a change for Columns.
 * A double-click on a row passes that row's item to the view model's open command. The export
 * button asks for a target .xlsx path and then hands it to the view model's Excel export.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using SmartManagement.Client.Wpf.ViewModels.Reports;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>
/// Un état de gestion : ses colonnes changent avec le regroupement choisi, la grille est donc
/// reconstruite depuis <see cref="ReportViewModel.Columns"/>.
/// </summary>
public partial class ReportView : UserControl
{
    private static readonly Style NumberStyle = new(typeof(TextBlock))
    {
        Setters = { new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right) },
    };

    private readonly ReportViewModel _viewModel;

    public ReportView(ReportViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ReportViewModel.Columns))
                BuildColumns();
        };
        // The initial build is needed because the handler above only reacts to later changes;
        // without this call the grid would stay empty until Columns changes.
        BuildColumns();
    }

    private void BuildColumns()
    {
        // Clearing first makes a new column list replace the old one instead of being appended to
        // it.
        ItemsGrid.Columns.Clear();
        foreach (var column in _viewModel.Columns)
        {
            ItemsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Header,
                Binding = new Binding(column.Key) { StringFormat = column.StringFormat },
                Width = column.Width,
                ElementStyle = column.IsNumber ? NumberStyle : null,
            });
        }
    }

    private void ItemsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The event source can be any element inside the grid. ContainerFromElement climbs from it
        // to the enclosing row, so a click outside a row yields no row and does nothing.
        if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(ItemsGrid, source) is DataGridRow row
            && _viewModel.OpenCommand.CanExecute(row.Item))
            _viewModel.OpenCommand.Execute(row.Item);
    }

    private async void ExportExcel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exporter l'état vers Excel",
            FileName = _viewModel.ExportFileName,
            Filter = "Classeur Excel (*.xlsx)|*.xlsx",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            await _viewModel.ExportExcelAsync(dialog.FileName);
    }
}
