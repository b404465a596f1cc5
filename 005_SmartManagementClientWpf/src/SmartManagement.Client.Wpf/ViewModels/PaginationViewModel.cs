using System.ComponentModel;
using System.Windows.Input;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// One paginated feed over the master grids: debounced free-text search, server-side sorting and
/// the four paging commands. It hands every page to its <c>apply</c> delegate and errors to its
/// <c>onError</c> delegate; a result that completes after a newer request was started is
/// dropped.
/// </summary>
public sealed class PaginationViewModel<T> : INotifyPropertyChanged
{
    private readonly Func<PageRequest, CancellationToken, Task<PagedResult<T>>> _load;
    private readonly Action<PagedResult<T>> _apply;
    private readonly Action<Exception> _onError;

    private CancellationTokenSource? _pending;
    private string? _sortBy;
    private bool _descending;
    private int _pageNumber = 1;
    private int _pageSize = 50;
    private string _search = string.Empty;

    public IReadOnlyList<int> PageSizes { get; } = [25, 50, 100];

    public PaginationViewModel(
        Func<PageRequest, CancellationToken, Task<PagedResult<T>>> load,
        Action<PagedResult<T>> apply,
        Action<Exception> onError)
    {
        _load = load;
        _apply = apply;
        _onError = onError;

        FirstCommand = new RelayCommand(async _ => { _pageNumber = 1; await RefreshAsync(); }, _ => !IsLoading && PageNumber > 1);
        PreviousCommand = new RelayCommand(async _ => { _pageNumber--; await RefreshAsync(); }, _ => !IsLoading && PageNumber > 1);
        NextCommand = new RelayCommand(async _ => { _pageNumber++; await RefreshAsync(); }, _ => !IsLoading && PageNumber < PageCount);
        LastCommand = new RelayCommand(async _ => { _pageNumber = PageCount; await RefreshAsync(); }, _ => !IsLoading && PageNumber < PageCount);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int PageNumber => _pageNumber;

    public int TotalCount { get; private set; }

    /// <summary>
    /// Never below 1: 0 rows gives 1 page; 101 rows at 50 per page gives 3.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));

    public bool IsLoading { get; private set; }

    public int PageSize
    {
        get => _pageSize;
        set
        {
            if (_pageSize == value) return;
            // Clamped to 1–100; any change reloads from page 1.
            _pageSize = Math.Clamp(value, 1, 100);
            Reset();
        }
    }

    public string PageLabel => $"Page {PageNumber} / {PageCount}";

    public string RangeLabel => TotalCount == 0
        ? "0 résultat"
        : $"{(PageNumber - 1) * PageSize + 1}–{Math.Min(PageNumber * PageSize, TotalCount)} sur {TotalCount:N0}";

    public ICommand FirstCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand LastCommand { get; }

    /// <summary>Debounced search of the whole file; back to the first page.</summary>
    public void Search(string text)
    {
        _search = text;
        _pageNumber = 1;
        _ = LoadAsync(debounce: true);
    }

    /// <summary>Reloads the first page.</summary>
    public void Reset()
    {
        _pageNumber = 1;
        _ = RefreshAsync();
    }

    /// <summary>Reloads the current page.</summary>
    public Task RefreshAsync() => LoadAsync(debounce: false);

    /// <summary>Sorts the whole file, server-side, on <paramref name="member"/>.</summary>
    public void Sort(string member, bool descending)
    {
        _sortBy = member;
        _descending = descending;
        Reset();
    }

    private async Task LoadAsync(bool debounce)
    {
        _pending?.Cancel();
        var pending = new CancellationTokenSource();
        _pending = pending;
        IsLoading = true;
        Notify();
        try
        {
            // Each keystroke cancels the previous delay, so only text left unchanged for 300 ms
            // reaches the loader.
            if (debounce) await Task.Delay(300, pending.Token);
            var result = await _load(new PageRequest(_pageNumber, PageSize, _search, _sortBy, _descending), pending.Token);
            // Drops a result that arrives after a newer request started, even when the loader
            // ignored the token.
            if (pending.IsCancellationRequested) return;
            // The page number comes from the server's answer, so the grid and labels follow
            // whatever page it actually returned.
            _pageNumber = result.PageNumber;
            TotalCount = result.TotalCount;
            _apply(result);
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested)
        {
            // Superseded by a newer request: only its result shows.
        }
        catch (Exception exception)
        {
            if (!pending.IsCancellationRequested) _onError(exception);
        }
        finally
        {
            // Only the newest request may clear IsLoading; a superseded load finishing late must
            // not hide the busy state of the one that replaced it.
            if (ReferenceEquals(_pending, pending))
            {
                IsLoading = false;
                Notify();
            }

            pending.Dispose();
            if (ReferenceEquals(_pending, pending)) _pending = null;
        }
    }

    private void Notify()
    {
        foreach (var name in new[] { nameof(PageNumber), nameof(PageSize), nameof(TotalCount), nameof(PageCount), nameof(PageLabel), nameof(RangeLabel), nameof(IsLoading) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // The paging commands' CanExecute depends on IsLoading and PageNumber, so WPF must requery
        // them.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Pages through the whole filtered set, 100 rows at a time, and returns every item, using
    /// <paramref name="load"/> when given instead of the feed's own loader.
    /// </summary>
    public async Task<IReadOnlyList<T>> ReadAllAsync(Func<PageRequest, CancellationToken, Task<PagedResult<T>>>? load = null)
    {
        var result = new List<T>();
        // The search text is captured once so later typing cannot mix two filters in one export.
        var search = _search;
        var number = 1;
        while (true)
        {
            var page = await (load ?? _load)(new PageRequest(number, 100, search, _sortBy, _descending), CancellationToken.None);
            result.AddRange(page.Items);
            // An empty page also ends the loop, so it cannot run forever if the total shrinks or
            // is never reached.
            if (page.Items.Count == 0 || result.Count >= page.TotalCount) break;
            number++;
        }

        return result;
    }
}
