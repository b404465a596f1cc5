/*
 * Turns typed text into a short list of search hits from the browse service and lets the keyboard
 * pick one. Setting Text starts a search that cancels any earlier one, waits 250 ms, then replaces
 * Results with the service's hits and selects the first. Status always tells the user what to
 * type, what to press or what went wrong. GlobalSearchItem wraps each hit with a label and a color
 * chosen from its kind.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>A global-search hit with a color and a label for its nature.</summary>
public sealed class GlobalSearchItem(GlobalSearchResultDto result)
{
    public GlobalSearchResultDto Result { get; } = result;

    /// <summary>
    /// Articles and thirds get fixed labels, and a third reads "Fournisseur" only when its
    /// ThirdType is Supplier. Any other kind is shown as a document: it is labeled by its document
    /// type when one is set, else "Pièce".
    /// </summary>
    public string KindLabel => Result.Kind switch
    {
        GlobalSearchKind.Product => "Article",
        GlobalSearchKind.Third => Result.ThirdType == ThirdType.Supplier ? "Fournisseur" : "Client",
        _ => Result.DocumentType is { } type ? DocumentTexts.TypeLabel(type) : "Pièce"
    };

    /// <summary>
    /// Every kind other than product and third shares the purple value, matching the document
    /// branch of KindLabel.
    /// </summary>
    public string KindColor => Result.Kind switch
    {
        GlobalSearchKind.Product => "#0F766E",
        GlobalSearchKind.Third => "#1D4ED8",
        _ => "#7C3AED"
    };

    public string Title => Result.Title;
    public string Subtitle => Result.Subtitle;
}

/// <summary>
/// The global search: it searches articles, customers and suppliers and documents as the text
/// is typed (debounced, cancellable).
/// </summary>
public sealed class GlobalSearchViewModel : INotifyPropertyChanged
{
    private readonly IBrowseService _browse;
    private string _text = string.Empty;
    private GlobalSearchItem? _selected;
    private string? _status = "Tapez au moins 2 caractères : code, nom, désignation, n° de pièce, ICE, téléphone…";
    /// <summary>
    /// Token source of the latest search; each new search cancels the previous one through it, so
    /// only the last typed text can fill Results.
    /// </summary>
    private CancellationTokenSource? _pending;

    public GlobalSearchViewModel(IBrowseService browse) => _browse = browse;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<GlobalSearchItem> Results { get; } = [];

    public string Text
    {
        get => _text;
        set
        {
            // Null becomes empty, and an unchanged value starts no search. The search is not
            // awaited, so SearchAsync catches its own errors and reports them through Status.
            if (!Set(ref _text, value ?? string.Empty)) return;
            _ = SearchAsync(_text);
        }
    }

    public GlobalSearchItem? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public string? Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>Moves the highlighted hit by <paramref name="offset"/>.</summary>
    public void Move(int offset)
    {
        if (Results.Count == 0) return;
        // With 3 results and nothing selected, the index is -1: Move(1) selects item 0 and
        // Move(-1) clamps to item 0. From item 2, Move(1) stays on item 2.
        var index = Selected is null ? -1 : Results.IndexOf(Selected);
        Selected = Results[Math.Clamp(index + offset, 0, Results.Count - 1)];
    }

    private async Task SearchAsync(string text)
    {
        _pending?.Cancel();
        var pending = _pending = new CancellationTokenSource();
        // Below 2 non-space characters the list clears at once without calling the service. The
        // new token was still created, so a search already in flight is cancelled.
        if (text.Trim().Length < 2)
        {
            Results.Clear();
            Status = "Tapez au moins 2 caractères : code, nom, désignation, n° de pièce, ICE, téléphone…";
            return;
        }

        try
        {
            // Typing again within 250 ms cancels this token, and the delay then throws
            // OperationCanceledException, ending this search silently.
            await Task.Delay(250, pending.Token);
            Status = "Recherche…";
            var results = await _browse.SearchAsync(text.Trim(), 6, pending.Token);
            // Checked again after the service returns, because a newer search may have started
            // while this one was waiting.
            if (pending.IsCancellationRequested) return;
            Results.Clear();
            foreach (var result in results) Results.Add(new GlobalSearchItem(result));
            Selected = Results.FirstOrDefault();
            Status = Results.Count == 0 ? "Aucun résultat." : "↑ ↓ pour choisir, Entrée pour ouvrir, Échap pour fermer.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // GetBaseException shows the innermost cause rather than a wrapping exception.
            Status = "La recherche a échoué : " + exception.GetBaseException().Message;
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
