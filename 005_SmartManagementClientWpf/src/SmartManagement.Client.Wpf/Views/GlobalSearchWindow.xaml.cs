/*
 * Runs the search from its text box. Up and Down move the highlighted result, and Enter or a
 * double-click copies the view model's selected result into Chosen and closes with true. Escape
 * closes without choosing, so Chosen stays null.
 */
using System.Windows;
using System.Windows.Input;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Recherche globale : <see cref="Chosen"/> est le résultat retenu, nul si l'on ferme sans choisir.</summary>
public partial class GlobalSearchWindow : Window
{
    private readonly GlobalSearchViewModel _viewModel;

    public GlobalSearchWindow(GlobalSearchViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        Loaded += (_, _) => SearchBox.Focus();
    }

    public GlobalSearchResultDto? Chosen { get; private set; }

    /// <summary>
    /// Keys are caught in the preview phase and marked handled so they do not also reach the text
    /// box or other handlers.
    /// </summary>
    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                // Down passes +1 and Up passes -1 to Move.
                _viewModel.Move(1);
                e.Handled = true;
                break;
            case Key.Up:
                _viewModel.Move(-1);
                e.Handled = true;
                break;
            case Key.Enter:
                Choose();
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }

    private void Results_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Choose();

    private void Choose()
    {
        // With no selected result, Enter or a double-click does nothing and the window stays open.
        if (_viewModel.Selected is not { } selected)
            return;
        Chosen = selected.Result;
        DialogResult = true;
    }
}
