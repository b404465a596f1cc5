/*
 * Code-behind with no logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace SmartManagement.Client.Wpf.Views.Parameters;

public partial class NumberingListPage : UserControl
{
    public NumberingListPage()
    {
        InitializeComponent();
    }
}
