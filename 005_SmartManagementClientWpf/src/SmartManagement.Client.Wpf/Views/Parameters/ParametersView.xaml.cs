/*
 * Code-behind that loads its XAML and binds it to the parameters view model passed in.
 */
using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Views.Parameters;

public partial class ParametersView : UserControl
{
    public ParametersView(ParametersViewModel parametersViewModel)
    {
        InitializeComponent();
        DataContext = parametersViewModel;
    }
}
