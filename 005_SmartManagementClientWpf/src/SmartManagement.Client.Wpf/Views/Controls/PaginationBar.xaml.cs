using System.Windows.Controls;

namespace SmartManagement.Client.Wpf.Views.Controls;

/// <summary>Barre de pagination des listes.</summary>
public partial class PaginationBar : UserControl
{
    public PaginationBar()
    {
        InitializeComponent();
    }
}
