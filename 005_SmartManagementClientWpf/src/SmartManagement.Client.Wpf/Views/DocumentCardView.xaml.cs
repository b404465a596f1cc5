/*
 * Forwards clicks to the document view model. Transfers go through a context menu whose items
 * carry their target in Tag, and attachments come from a multi-select file dialog; each command's
 * CanExecute is checked first.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Une pièce commerciale : en-tête, lignes, taxes et charges, règlements, pièces jointes et totaux.</summary>
public partial class DocumentCardView : UserControl
{
    private readonly DocumentCardViewModel _viewModel;

    public DocumentCardView(DocumentCardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        // The header is copied once at construction, not bound, so it keeps the value PriceHeader
        // had then.
        PriceColumn.Header = viewModel.PriceHeader;
    }

    /// <summary>Le menu des transferts possibles ; sans transfert possible, la raison est donnée.</summary>
    private void Transfer_Click(object sender, RoutedEventArgs e)
    {
        // When no transfer is possible, the menu is not opened and the view model reports the
        // reason instead.
        if (!_viewModel.CanTransfer)
        {
            _viewModel.ExplainTransferRefused();
            return;
        }

        // The placement target is set before opening so the menu is anchored to the button when it
        // is opened by code rather than by a right click.
        TransferButton.ContextMenu.PlacementTarget = TransferButton;
        TransferButton.ContextMenu.IsOpen = true;
    }

    private void TransferTarget_Click(object sender, RoutedEventArgs e)
    {
        var target = ((MenuItem)sender).Tag;
        // A target that CanExecute refuses still gets an explanation instead of a silent click.
        if (_viewModel.TransferCommand.CanExecute(target))
            _viewModel.TransferCommand.Execute(target);
        else
            _viewModel.ExplainTransferRefused();
    }

    private void AddAttachments_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Joindre des fichiers à la pièce", Multiselect = true };
        // Cancelling the dialog leaves the attachments untouched.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;
        IEnumerable<string> paths = dialog.FileNames;
        if (_viewModel.AddAttachmentsCommand.CanExecute(paths))
            _viewModel.AddAttachmentsCommand.Execute(paths);
    }
}
