using System.Windows;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Aide-mémoire des raccourcis clavier de l'application.</summary>
public partial class ShortcutsWindow : Window
{
    public ShortcutsWindow()
    {
        InitializeComponent();
    }
}
