using System.Windows.Controls;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>
/// Onglet Accueil : favoris, fiches récentes et indicateurs du jour. Son contexte est l'<c>AppViewModel</c>.
/// </summary>
public partial class Dashboard : UserControl
{
    public Dashboard()
    {
        InitializeComponent();
    }
}
