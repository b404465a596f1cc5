using System.Collections.Concurrent;

namespace SmartManagement.Client.Wpf.Services;

/// <summary>
/// Named containers of state that travels further than one parameter can be
/// given to — between screens.
/// </summary>
public interface INavigationContext
{
    /// <summary>Stores <paramref name="value"/>, replacing any previous one.</summary>
    void Set(string key, object? value);

    /// <summary>The value under <paramref name="key"/>, left in place, or <see langword="null"/>.</summary>
    object? Get(string key);

    /// <summary>
    /// Typed <see cref="Get(string)"/>, leaving the value in place, returning
    /// <see langword="default"/> when it is absent or stored as another type —
    /// the cast is checked, not trusted.
    /// </summary>
    T? Get<T>(string key);

    /// <summary>
    /// Takes the typed value under <paramref name="key"/>, removing it, or
    /// returns <see langword="default"/> when it is absent or stored as
    /// another type. This is the hand-off read: one opening consumes it.
    /// </summary>
    T? Take<T>(string key);

    /// <summary>Removes <paramref name="key"/> and its value. A missing key is not an error.</summary>
    void Remove(string key);

    /// <summary>Whether a value, even a stored <see langword="null"/>, is held under <paramref name="key"/>.</summary>
    bool Contains(string key);

    /// <summary>
    /// Discards every value.
    /// </summary>
    void Clear();
}

/// <summary>
/// Values are <see langword="object"/>: a screen's parameter is what it needs,
/// and pinning one type here would force the other screens to serialise it.
/// </summary>
internal sealed class NavigationContext : INavigationContext
{
    private readonly ConcurrentDictionary<string, object?> _values = new(StringComparer.Ordinal);

    public void Set(string key, object? value) => _values[key] = value;

    public object? Get(string key) => _values.TryGetValue(key, out var value) ? value : null;

    public T? Get<T>(string key)
        => _values.TryGetValue(key, out var value) && value is T typed ? typed : default;

    public T? Take<T>(string key)
        => _values.TryRemove(key, out var value) && value is T typed ? typed : default;

    public void Remove(string key) => _values.TryRemove(key, out _);

    public bool Contains(string key) => _values.ContainsKey(key);

    public void Clear() => _values.Clear();
}
