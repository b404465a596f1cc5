using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SmartManagement.Client.Wpf.Views.Controls;

/// <summary>
/// Propriété attachée pour un DataGrid : une fois activée, chaque ligne chargée perd son BindingGroup,
/// de sorte que les liaisons de la ligne s'appliquent directement à l'élément de la ligne.
/// </summary>
public static class StandaloneRowBindings
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(StandaloneRowBindings),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not DataGrid grid)
            return;

        grid.LoadingRow -= OnLoadingRow;
        if ((bool)e.NewValue)
            grid.LoadingRow += OnLoadingRow;
    }

    private static void OnLoadingRow(object? sender, DataGridRowEventArgs e)
    {
        e.Row.BindingGroup = null;
    }
}
