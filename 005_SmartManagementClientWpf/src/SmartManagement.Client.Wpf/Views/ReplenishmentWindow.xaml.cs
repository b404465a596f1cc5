/*
 * Loads the articles to replenish when the window opens, then on Create runs the view model's
 * Check and creates the orders. Errors from loading and from creation are written to the error
 * text rather than propagated.
 */
using System.Windows;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>
/// Assistant de réapprovisionnement : les articles sous leur stock minimum, puis un bon de commande par
/// fournisseur. Les commandes créées restent dans <see cref="ReplenishmentViewModel.CreatedOrders"/>.
/// </summary>
public partial class ReplenishmentWindow : Window
{
    private readonly ReplenishmentViewModel _viewModel;

    public ReplenishmentWindow(ReplenishmentViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        // The load runs in an async Loaded handler; the catch keeps a failed load from escaping
        // that handler and shows it instead.
        Loaded += async (_, _) =>
        {
            try
            {
                await _viewModel.LoadAsync();
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Les articles à réapprovisionner n'ont pas pu être chargés : " + ex.GetBaseException().Message;
            }
        };
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // A non-null result from Check is a message that blocks creation, and nothing is created.
        if (_viewModel.Check() is { } error)
        {
            ErrorText.Text = error;
            return;
        }

        CreateButton.IsEnabled = false;
        ErrorText.Text = string.Empty;
        try
        {
            await _viewModel.CreateOrdersAsync();
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Les commandes n'ont pas pu être créées : " + ex.GetBaseException().Message;
            // The button is re-enabled only on failure, because success closes the dialog with a
            // true result.
            CreateButton.IsEnabled = true;
        }
    }
}
