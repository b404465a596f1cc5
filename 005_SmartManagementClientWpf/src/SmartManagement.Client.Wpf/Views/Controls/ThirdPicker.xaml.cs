/*
 * A customer/supplier autocomplete that keeps SelectedId, SelectedItem and the box text in step. A
 * SelectedId change, or loading, looks the entry up through SearchProvider with empty text and
 * that id, then sets SelectedItem and shows its label. Typing clears both selection values and
 * starts a text search that waits 300 ms. Picking a result sets both values and writes its label.
 * The lookup and the searches share one cancellation source, so whichever started last wins. The
 * _updating flag marks the control's own writes so they start no lookup or search.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Views.Controls;

/// <summary>Autocomplete for customer/supplier. The search text never becomes a DTO; only a picked result sets SelectedItem.</summary>
public partial class ThirdPicker
{
    /// <summary>
    /// The provider is called as (empty text, id) to look up one entry and as (text, null) to
    /// search.
    /// </summary>
    public static readonly DependencyProperty SearchProviderProperty =
        DependencyProperty.Register(nameof(SearchProvider),
            typeof(Func<string, Guid?, CancellationToken, Task<IReadOnlyList<DocumentThirdDto>>>), typeof(ThirdPicker));

    /// <summary>
    /// Every change starts ResolveAsync, which returns at once for changes made under _updating.
    /// </summary>
    public static readonly DependencyProperty SelectedIdProperty =
        DependencyProperty.Register(nameof(SelectedId), typeof(Guid?), typeof(ThirdPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (owner, args) => _ = ((ThirdPicker)owner).ResolveAsync()));

    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(DocumentThirdDto), typeof(ThirdPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Shared by ResolveAsync and SearchAsync, so starting either cancels the other.
    /// </summary>
    private CancellationTokenSource? _pending;
    private bool _updating;

    public ThirdPicker()
    {
        InitializeComponent();
        // Loaded covers a SelectedId set while SearchProvider was still null, when the change
        // callback returned early.
        Loaded += async (_, _) => await ResolveAsync();
        Unloaded += (_, _) => _pending?.Cancel();
    }

    public Func<string, Guid?, CancellationToken, Task<IReadOnlyList<DocumentThirdDto>>>? SearchProvider
    {
        get => (Func<string, Guid?, CancellationToken, Task<IReadOnlyList<DocumentThirdDto>>>?)GetValue(SearchProviderProperty);
        set => SetValue(SearchProviderProperty, value);
    }

    public Guid? SelectedId
    {
        get => (Guid?)GetValue(SelectedIdProperty);
        set => SetValue(SelectedIdProperty, value);
    }

    public DocumentThirdDto? SelectedItem
    {
        get => (DocumentThirdDto?)GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    private async Task ResolveAsync()
    {
        if (_updating || SearchProvider is null)
            return;

        _pending?.Cancel();
        var pending = new CancellationTokenSource();
        _pending = pending;

        try
        {
            // With no id, or with an id the provider does not return, item is null and both
            // SelectedItem and the text are cleared.
            var item = SelectedId is { } id
                ? (await SearchProvider(string.Empty, id, pending.Token)).FirstOrDefault()
                : null;
            if (pending.IsCancellationRequested)
                return;
            // Set before the label is written, so SearchChanged ignores it. It is reset in
            // finally, even on error.
            _updating = true;
            SetCurrentValue(SelectedItemProperty, item);
            SearchBox.Text = item?.Label ?? string.Empty;
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (!pending.IsCancellationRequested)
                StatusText.Text = exception.GetBaseException().Message;
        }
        finally
        {
            _updating = false;
            if (ReferenceEquals(_pending, pending))
                _pending = null;
            pending.Dispose();
        }
    }

    private async void SearchChanged(object sender, TextChangedEventArgs args)
    {
        if (_updating || !SearchBox.IsKeyboardFocusWithin)
            return;

        _updating = true;
        // Typing invalidates any earlier choice. The flag keeps this SelectedId change from
        // starting a lookup.
        SetCurrentValue(SelectedIdProperty, null);
        SetCurrentValue(SelectedItemProperty, null);
        _updating = false;
        ResultsPopup.IsOpen = true;
        await SearchAsync(immediate: false);
    }

    private async void PopupOpened(object? sender, EventArgs args) => await SearchAsync(immediate: true);

    private async Task SearchAsync(bool immediate)
    {
        var provider = SearchProvider;
        if (provider is null)
            return;

        _pending?.Cancel();
        var pending = new CancellationTokenSource();
        _pending = pending;
        Results.ItemsSource = null;
        StatusText.Text = "Recherche…";

        try
        {
            if (!immediate)
                await Task.Delay(300, pending.Token);

            // While the box still shows the chosen label, the search uses empty text rather than
            // that label.
            var search = SearchBox.Text == SelectedItem?.Label ? string.Empty : SearchBox.Text;
            var values = await provider(search, null, pending.Token);
            if (pending.IsCancellationRequested)
                return;
            Results.ItemsSource = values;
            Results.SelectedIndex = values.Count > 0 ? 0 : -1;
            StatusText.Text = $"{values.Count} résultat(s)";
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (!pending.IsCancellationRequested)
                StatusText.Text = exception.GetBaseException().Message;
        }
        finally
        {
            if (ReferenceEquals(_pending, pending))
                _pending = null;
            pending.Dispose();
        }
    }

    private void Pick()
    {
        if (Results.SelectedItem is not DocumentThirdDto item)
            return;
        _pending?.Cancel();
        // Under the flag, the SelectedId change skips the lookup and the label write skips
        // SearchChanged.
        _updating = true;
        SetCurrentValue(SelectedItemProperty, item);
        SetCurrentValue(SelectedIdProperty, item.Id);
        SearchBox.Text = item.Label;
        _updating = false;
        ResultsPopup.IsOpen = false;
        SearchBox.Focus();
    }

    private void ResultClicked(object sender, MouseButtonEventArgs args)
    {
        // ContainerFromElement finds the ListBoxItem holding the clicked element, so clicks
        // outside any item pick nothing.
        if (ItemsControl.ContainerFromElement(Results, args.OriginalSource as DependencyObject) is ListBoxItem)
            Pick();
    }

    private void SearchKeyDown(object sender, KeyEventArgs args)
    {
        // Up and Down open the popup and move the selection, clamped to the list. For example, Up
        // at index 0 stays at 0. Tab and Escape close the popup without being handled.
        if (args.Key is Key.Down or Key.Up)
        {
            ResultsPopup.IsOpen = true;
            if (Results.Items.Count > 0)
            {
                Results.SelectedIndex = Math.Clamp(
                    Results.SelectedIndex + (args.Key == Key.Down ? 1 : -1), 0, Results.Items.Count - 1);
                Results.ScrollIntoView(Results.SelectedItem);
            }
            args.Handled = true;
        }
        else if (args.Key == Key.Enter && ResultsPopup.IsOpen)
        {
            Pick();
            args.Handled = true;
        }
        else if (args.Key is Key.Tab or Key.Escape)
        {
            ResultsPopup.IsOpen = false;
        }
    }
}
