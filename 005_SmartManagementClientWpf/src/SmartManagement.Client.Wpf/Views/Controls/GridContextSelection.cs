using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartManagement.Client.Wpf.Views.Controls;

/// <summary>
/// Rend les lignes d'une grille cliquables a droite : un clic droit sur une
/// ligne la selectionne (sauf si elle fait deja partie de la selection,
/// auquel cas on conserve les lignes selectionnees) ; le menu contextuel
/// recoit ensuite cette meme ligne via <c>Tag</c>, ou a defaut l'element
/// selectionne.
/// </summary>
public static class GridContextSelection
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(GridContextSelection),
            new PropertyMetadata(false, OnChanged));

    public static bool GetIsEnabled(DependencyObject target) => (bool)target.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject target, bool value) => target.SetValue(IsEnabledProperty, value);

    private static void OnChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not DataGrid grid) return;
        if ((bool)args.OldValue)
        {
            grid.PreviewMouseRightButtonDown -= SelectRow;
            grid.ContextMenuOpening -= SetContextItem;
        }
        if ((bool)args.NewValue)
        {
            grid.PreviewMouseRightButtonDown += SelectRow;
            grid.ContextMenuOpening += SetContextItem;
        }
    }

    private static void SelectRow(object sender, MouseButtonEventArgs args)
    {
        var grid = (DataGrid)sender;
        if (args.OriginalSource is not DependencyObject source) return;
        if (ItemsControl.ContainerFromElement(grid, source) is not DataGridRow row) return;
        if (!row.IsSelected)
        {
            grid.SelectedItems.Clear();
            row.IsSelected = true;
        }
        row.Focus();
        if (grid.ContextMenu is { } menu) menu.Tag = row.Item;
        args.Handled = true;
    }

    private static void SetContextItem(object sender, ContextMenuEventArgs args)
    {
        var grid = (DataGrid)sender;
        if (grid.ContextMenu is not { } menu) return;
        var item = args.OriginalSource is DependencyObject source
                   && ItemsControl.ContainerFromElement(grid, source) is DataGridRow row
            ? row.Item
            : grid.SelectedItem;
        menu.Tag = item;
    }
}
