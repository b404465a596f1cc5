namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// A starred menu entry: <see cref="ViewName"/> identifies the menu item, <see cref="Title"/> is
/// the text shown for it.
/// </summary>
public sealed record FavoriteShortcut(string ViewName, string Title);
