using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Fiche d'un client ou d'un fournisseur.</summary>
public partial class ThirdCardView : UserControl
{
    public ThirdCardView(ThirdCardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Les listes de référence sont relues à l'ouverture d'une liste déroulante.</summary>
    private void Lookup_DropDownOpened(object? sender, EventArgs e) => LookupRefresh.OnDropDownOpened(sender, e);
}
