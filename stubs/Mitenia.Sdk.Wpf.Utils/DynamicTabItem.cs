// Remplace Mitenia.Sdk.Wpf.Utils.DynamicTabItem (paquet de l'éditeur, introuvable), écrit d'après les appels de 005.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Mitenia.Sdk.Wpf.Utils;

/// <summary>
/// Onglet ouvert à la demande dans un <see cref="TabControl"/> lié à une collection d'onglets :
/// en-tête (icône, titre, bouton de fermeture) et vue en contenu. Créé par <c>AddOrSelect</c>.
/// </summary>
public class DynamicTabItem : TabItem
{
    private readonly ObservableCollection<DynamicTabItem> _owner;
    private readonly TextBlock _title = new() { VerticalAlignment = VerticalAlignment.Center };

    internal DynamicTabItem(ObservableCollection<DynamicTabItem> owner, FrameworkElement view, string title, string key,
        bool canClose, string? iconPath)
    {
        _owner = owner;
        TabKey = key;
        CanClose = canClose;
        Content = view;

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        if (!string.IsNullOrEmpty(iconPath))
        {
            header.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri(new Uri("pack://application:,,,"), iconPath)),
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 6, 0),
            });
        }
        header.Children.Add(_title);
        if (canClose)
        {
            var close = new Button
            {
                Content = "×",
                ToolTip = "Fermer",
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(6, 0, 0, 0),
                BorderThickness = new Thickness(0),
                Background = null,
            };
            close.Click += async (_, _) => await Close(true);
            header.Children.Add(close);
        }
        Header = header;
        TabTitle = title;
    }

    /// <summary>Clé qui identifie l'onglet dans sa collection.</summary>
    public string TabKey { get; set; }

    /// <summary>Titre affiché dans l'en-tête.</summary>
    public string TabTitle
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    /// <summary>Modèle de la vue affichée (son DataContext).</summary>
    public object? ViewModel => (Content as FrameworkElement)?.DataContext;

    public bool CanClose { get; }

    /// <summary>
    /// Retire l'onglet de sa collection ; avec <paramref name="confirm"/>, après accord de l'utilisateur.
    /// </summary>
    public Task Close(bool confirm)
    {
        if (confirm && MessageBox.Show(Window.GetWindow(this),
                $"Fermer l'onglet « {TabTitle} » ? Les modifications non enregistrées seront perdues.",
                TabTitle, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
        {
            return Task.CompletedTask;
        }

        _owner.Remove(this);
        return Task.CompletedTask;
    }
}
