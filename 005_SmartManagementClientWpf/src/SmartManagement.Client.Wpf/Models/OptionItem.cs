namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Entrée de liste générique (valeur + libellé), utilisée pour les énumérations.
/// </summary>
public sealed record OptionItem<T>(T Value, string Label);
