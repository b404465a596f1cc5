/*
 * A catalogue search field with a drop-down result grid, run in one of two modes. When
 * SearchProvider is set, typing waits 300 ms and then queries it, and the returned list replaces
 * the grid's source. Otherwise an in-memory ItemsSource list is wrapped in a filtered view sorted
 * by designation, and that view is refreshed on each keystroke. Keys in the search box move the
 * grid selection or open and close the popup, and Enter or a row click passes the product to
 * PickCommand through Pick. One pending cancellation source is shared by the searches, Pick and
 * Unloaded, so only the latest search writes results.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using SmartManagement.Client.Wpf.Models;

namespace SmartManagement.Client.Wpf.Views.Controls;

/// <summary>
/// Champ de choix du catalogue câblé à ses données : avec un <see cref="SearchProvider"/>, la recherche est exécutée côté serveur,
/// sinon un filtre instantané sur <see cref="ItemsSource"/> pour les listes déjà en mémoire. <see cref="PickCommand"/> reçoit le choix.
/// </summary>
public partial class ProductPicker
{
    /// <summary>
    /// Each new value rebuilds the filtered view through OnItemsSourceChanged.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ProductPicker),
            new PropertyMetadata(null, (owner, _) => ((ProductPicker)owner).OnItemsSourceChanged()));

    public static readonly DependencyProperty PickCommandProperty =
        DependencyProperty.Register(nameof(PickCommand), typeof(ICommand), typeof(ProductPicker));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(ProductPicker),
            new PropertyMetadata("Rechercher un article…"));

    /// <summary>
    /// Each change is copied straight to the PriceColumn header. The default value itself never
    /// passes through this callback.
    /// </summary>
    public static readonly DependencyProperty PriceHeaderProperty =
        DependencyProperty.Register(nameof(PriceHeader), typeof(string), typeof(ProductPicker),
            new PropertyMetadata("Prix HT", (owner, e) => ((ProductPicker)owner).PriceColumn.Header = e.NewValue));

    public static readonly DependencyProperty PopupWidthProperty =
        DependencyProperty.Register(nameof(PopupWidth), typeof(double), typeof(ProductPicker), new PropertyMetadata(760.0));

    /// <summary>Recherche serveur côté catalogue : reçoit le texte déjà nettoyé et le jeton d’annulation.</summary>
    public static readonly DependencyProperty SearchProviderProperty =
        DependencyProperty.Register(nameof(SearchProvider), typeof(Func<string, CancellationToken, Task<IReadOnlyList<DocumentProductItem>>>), typeof(ProductPicker));

    /// <summary>
    /// This is null when ItemsSource is null or not an IList. RefreshResults then does nothing.
    /// </summary>
    private ListCollectionView? _view;
    /// <summary>
    /// Holds the source of the latest search only. A newer search, Pick or Unloaded cancels it.
    /// </summary>
    private CancellationTokenSource? _searchPending;
    /// <summary>
    /// True only while Pick clears the box, so the resulting TextChanged does not start a new
    /// search or filter.
    /// </summary>
    private bool _picking;

    public ProductPicker()
    {
        InitializeComponent();
        // Cancelling here makes a search still in flight return without touching the grid.
        Unloaded += (_, _) => _searchPending?.Cancel();
    }

    public Func<string, CancellationToken, Task<IReadOnlyList<DocumentProductItem>>>? SearchProvider
    {
        get => (Func<string, CancellationToken, Task<IReadOnlyList<DocumentProductItem>>>?)GetValue(SearchProviderProperty);
        set => SetValue(SearchProviderProperty, value);
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public ICommand? PickCommand
    {
        get => (ICommand?)GetValue(PickCommandProperty);
        set => SetValue(PickCommandProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public string PriceHeader
    {
        get => (string)GetValue(PriceHeaderProperty);
        set => SetValue(PriceHeaderProperty, value);
    }

    public double PopupWidth
    {
        get => (double)GetValue(PopupWidthProperty);
        set => SetValue(PopupWidthProperty, value);
    }

    public void FocusSearch() => SearchBox.Focus();

    private void OnItemsSourceChanged()
    {
        // ListCollectionView needs an IList. Any other enumerable leaves the grid with no source.
        _view = ItemsSource is IList list ? new ListCollectionView(list) : null;
        if (_view is not null)
        {
            // The filter reads SearchBox.Text each time it runs, so a text change shows only after
            // Refresh. Blank text keeps every product, and items that are not DocumentProductItem
            // are always excluded.
            _view.Filter = item => item is DocumentProductItem product &&
                (string.IsNullOrWhiteSpace(SearchBox.Text) || product.Matches(SearchBox.Text.Trim()));
            _view.SortDescriptions.Add(new SortDescription(nameof(DocumentProductItem.Designation), ListSortDirection.Ascending));
        }

        // This also replaces any list a server search had put into the grid.
        ResultsGrid.ItemsSource = _view;
        RefreshResults();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores the Clear done by Pick and any text change made while the box lacks keyboard
        // focus.
        if (_picking || !SearchBox.IsKeyboardFocusWithin)
            return;

        if (SearchProvider is not null)
        {
            ResultsPopup.IsOpen = true;
            // The call is not awaited. SearchAsync catches its own errors.
            _ = SearchAsync(immediate: false);
            return;
        }

        RefreshResults();
        // In local mode the popup stays open only while there is non-blank text.
        ResultsPopup.IsOpen = !string.IsNullOrWhiteSpace(SearchBox.Text);
    }

    private void SearchBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (IsEnabled && !ResultsPopup.IsOpen)
            ResultsPopup.IsOpen = true;
    }

    /// <summary>
    /// Every opening searches at once, with no 300 ms wait. A search started after it cancels it.
    /// </summary>
    private void ResultsPopup_Opened(object? sender, EventArgs e)
    {
        if (SearchProvider is not null)
        {
            _ = SearchAsync(immediate: true);
            SearchBox.Focus();
            return;
        }

        RefreshResults();
        SearchBox.Focus();
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Arrow and page keys go to Move, and F4 toggles the popup. Enter picks only when the
        // popup is open with a product selected. Tab closes the popup but is left unhandled, so
        // focus still moves.
        switch (e.Key)
        {
            case Key.Down:
                Move(1);
                e.Handled = true;
                break;
            case Key.Up:
                Move(-1);
                e.Handled = true;
                break;
            case Key.PageDown:
                Move(10);
                e.Handled = true;
                break;
            case Key.PageUp:
                Move(-10);
                e.Handled = true;
                break;
            case Key.F4:
                ResultsPopup.IsOpen = !ResultsPopup.IsOpen;
                e.Handled = true;
                break;
            case Key.Enter when ResultsPopup.IsOpen && ResultsGrid.SelectedItem is DocumentProductItem product:
                Pick(product);
                e.Handled = true;
                break;
            case Key.Escape when ResultsPopup.IsOpen:
                ResultsPopup.IsOpen = false;
                e.Handled = true;
                break;
            case Key.Tab:
                ResultsPopup.IsOpen = false;
                break;
        }
    }

    private void ResultsGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its DataGridRow and stops at the grid. Clicks on
        // headers or empty space pick nothing.
        for (var element = e.OriginalSource as DependencyObject; element is not null && element != ResultsGrid;
             element = System.Windows.Media.VisualTreeHelper.GetParent(element))
        {
            if (element is DataGridRow { Item: DocumentProductItem product })
            {
                Pick(product);
                e.Handled = true;
                return;
            }
        }
    }

    private void Move(int offset)
    {
        // When the popup is closed, the first press only opens it and leaves the selection where
        // it is.
        if (!ResultsPopup.IsOpen)
        {
            ResultsPopup.IsOpen = true;
            return;
        }

        var count = ResultsGrid.Items.Count;
        if (count == 0)
            return;

        // For example, with no selection (-1) and Down, the index becomes 0. At index 3 of 5 with
        // PageDown (+10), it is clamped to 4. At index 0 with Up, it stays at 0.
        ResultsGrid.SelectedIndex = Math.Clamp(ResultsGrid.SelectedIndex + offset, 0, count - 1);
        ResultsGrid.ScrollIntoView(ResultsGrid.SelectedItem);
    }

    private void Pick(DocumentProductItem product)
    {
        // If the command is missing or refuses the product, the popup still closes and the box is
        // still cleared.
        if (PickCommand?.CanExecute(product) == true)
            PickCommand.Execute(product);

        // Stops a pending search so its results cannot refill the grid after the pick.
        _searchPending?.Cancel();
        _picking = true;
        ResultsPopup.IsOpen = false;
        SearchBox.Clear();
        _picking = false;
        SearchBox.Focus();
    }

    private async Task SearchAsync(bool immediate)
    {
        // Captured once, so a provider change during the awaits does not matter.
        var search = SearchProvider;
        if (search is null)
            return;

        // Cancelling the previous source makes its awaits end, so only this latest search may
        // write results.
        _searchPending?.Cancel();
        var pending = new CancellationTokenSource();
        _searchPending = pending;
        ResultsGrid.ItemsSource = null;
        EmptyText.Visibility = Visibility.Collapsed;
        FooterText.Text = "Recherche…";

        try
        {
            // On a keystroke within 300 ms, the next search cancels this delay, which throws the
            // cancellation exception caught silently below.
            if (!immediate)
                await Task.Delay(300, pending.Token);

            // The text is read after the delay, so the query uses the latest typed text, trimmed.
            var results = await search(SearchBox.Text.Trim(), pending.Token);
            // Results that arrive after a cancellation are dropped, in case the provider ignored
            // the token.
            if (pending.IsCancellationRequested)
                return;

            ResultsGrid.ItemsSource = results;
            ResultsGrid.SelectedIndex = results.Count > 0 ? 0 : -1;
            EmptyText.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            FooterText.Text = $"{results.Count} résultat(s)";
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Errors are shown in the footer unless a newer search has already taken over.
            if (!pending.IsCancellationRequested)
                FooterText.Text = exception.GetBaseException().Message;
        }
        finally
        {
            // Clears the field only if no newer search replaced it, so the newer source stays
            // cancellable.
            if (ReferenceEquals(_searchPending, pending))
                _searchPending = null;
            pending.Dispose();
        }
    }

    private void RefreshResults()
    {
        if (_view is null)
            return;

        _view.Refresh();
        var count = _view.Count;
        ResultsGrid.SelectedIndex = count > 0 ? 0 : -1;
        if (count > 0)
            ResultsGrid.ScrollIntoView(ResultsGrid.SelectedItem);
        EmptyText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The total counts every entry of the source list, including any the filter excludes for
        // not being products. For example, 12 matches out of 40 shows "12 sur 40", and 40 out of
        // 40 shows just "40".
        var total = ((IList)_view.SourceCollection).Count;
        FooterText.Text = count == total
            ? $"{total} article(s) · ↑ ↓ pour choisir, Entrée pour ajouter, Échap pour fermer"
            : $"{count} sur {total} article(s) · ↑ ↓ pour choisir, Entrée pour ajouter, Échap pour fermer";
    }
}
