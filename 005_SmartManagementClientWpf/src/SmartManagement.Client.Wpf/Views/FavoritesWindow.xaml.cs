using System.Windows;
using System.Windows.Controls;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>
/// Choix des favoris de l'accueil parmi les écrans ouvrables. Les favoris déjà choisis gardent leur
/// ordre ; les nouveaux s'ajoutent à la suite.
/// </summary>
public partial class FavoritesWindow : Window
{
    private readonly List<string> _current;
    private readonly List<CheckBox> _boxes;

    public FavoritesWindow(IReadOnlyList<FavoriteShortcut> candidates, List<string> selected)
    {
        InitializeComponent();
        _current = selected;
        _boxes = candidates
            .Select(c => new CheckBox { Content = c.Title, Tag = c.ViewName, IsChecked = selected.Contains(c.ViewName), Margin = new Thickness(0, 0, 0, 4) })
            .ToList();
        Choices.ItemsSource = _boxes;
    }

    /// <summary>Les noms des écrans retenus, dans l'ordre d'affichage.</summary>
    public IReadOnlyList<string> Selected { get; private set; } = [];

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var checkedNames = _boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        Selected = [.. _current.Where(checkedNames.Contains), .. checkedNames.Where(name => !_current.Contains(name))];
        DialogResult = true;
    }
}
