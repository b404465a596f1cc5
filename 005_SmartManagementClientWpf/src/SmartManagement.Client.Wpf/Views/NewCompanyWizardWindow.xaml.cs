using System.Windows;
using System.Windows.Controls;

using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Assistant de création d'une société (référentiel multi-sociétés). Les trois étapes
/// vivent dans une seule fenêtre : la création atomique du serveur exige les trois informations
/// ensemble, pas trois appels séparés.</summary>
public partial class NewCompanyWizardWindow : Window
{
    private readonly NewCompanyWizardViewModel _viewModel;

    public NewCompanyWizardWindow(NewCompanyWizardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>Les trois informations saisies, à passer à la création de la société.</summary>
    public NewCompanyRequest Request => _viewModel.ToRequest();

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        var error = _viewModel.Validate();
        if (error != null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        if (_viewModel.IsExerciceStep)
        {
            DialogResult = true;
            return;
        }

        _viewModel.GoNext();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        _viewModel.GoBack();
    }
}
