/*
 * Opens the payment window modally over the active window once a view model for the given side,
 * third party and invoice has been loaded, and reports whether a payment came out of it.
 */
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.ViewModels;
using SmartManagement.Client.Wpf.Views;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Coordinators;

/// <summary>Ouvre la fenêtre de règlement sur un <see cref="PaymentDialogViewModel"/> chargé pour le tiers et la facture.</summary>
public sealed class PaymentDialogCoordinator(
    IPaymentService payments, IParametersService parameters, IBrowseService browse) : IPaymentDialogCoordinator
{
    public async Task<bool> ShowAsync(ThirdType side, Guid? thirdId, Guid? invoiceId)
    {
        var viewModel = new PaymentDialogViewModel(payments, parameters, browse, side);
        // Loading finishes before the window is created, so the dialog opens on filled data; both
        // ids are passed on as given, null included.
        await viewModel.InitializeAsync(thirdId, invoiceId);
        new PaymentDialogWindow(viewModel) { Owner = PrintCoordinator.ActiveWindow }.ShowDialog();
        // True only when the dialog left a result on the view model; closing it without one yields
        // false.
        return viewModel.Result is not null;
    }
}
