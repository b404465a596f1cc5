using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Comptes utilisateurs et leurs droits par dossier ; la vue lance le chargement du modèle.</summary>
public partial class AccountManagementView : UserControl
{
    public AccountManagementView(AccountManagementViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        _ = viewModel.InitializeAsync();
    }
}
