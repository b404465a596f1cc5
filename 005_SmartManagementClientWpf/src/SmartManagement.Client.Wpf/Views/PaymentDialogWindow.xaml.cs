using System.Windows;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>
/// Saisie d'un règlement ou d'un acompte, imputé sur les factures cochées. <c>ShowDialog()</c> rend
/// <c>true</c> une fois le règlement enregistré (<see cref="PaymentDialogViewModel.Result"/>).
/// </summary>
public partial class PaymentDialogWindow : Window
{
    public PaymentDialogWindow(PaymentDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Saved += (_, _) => DialogResult = true;
    }
}
