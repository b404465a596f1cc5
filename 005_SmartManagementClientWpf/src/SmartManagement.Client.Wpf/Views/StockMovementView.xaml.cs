/*
 * Binds the stock-movement screen to its view model and answers the view model's requests that
 * need the window. It focuses the product picker when a new movement starts, and shows the save
 * and open dialogs for inventory export and import. A cancelled dialog does nothing, and an import
 * that yields a regularization opens it in a modal window owned by this view's window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Mouvements de stock : liste filtrée, saisie d'un mouvement, inventaire par fichier Excel.</summary>
public partial class StockMovementView : UserControl
{
    public StockMovementView(StockMovementViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The focus call is queued at Input priority rather than made directly, so it runs after
        // the dispatcher has handled pending work of higher priority.
        viewModel.NewMovementRequested += (_, _) => Dispatcher.InvokeAsync(ProductPicker.FocusSearch, DispatcherPriority.Input);
        viewModel.InventoryExportRequested += async (_, warehouse) =>
        {
            var dialog = new SaveFileDialog
            {
                Title = "Éditer l'état de stock",
                FileName = $"Inventaire {warehouse.Code} {DateTime.Today:yyyy-MM-dd}.xlsx",
                Filter = "Classeur Excel (*.xlsx)|*.xlsx",
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
                await viewModel.ExportInventoryAsync(warehouse, dialog.FileName);
        };
        viewModel.InventoryImportRequested += async (_, _) =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Importer un inventaire",
                Filter = "Classeur Excel (*.xlsx)|*.xlsx",
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;
            if (await viewModel.ImportInventoryAsync(dialog.FileName) is { } regularization)
                new StockRegularizationWindow(regularization) { Owner = Window.GetWindow(this) }.ShowDialog();
        };
    }
}
