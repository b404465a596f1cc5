namespace SmartManagement.Infrastructure.Persistence;

internal static class SearchWords
{
    /// <summary>Tope deliberado (no configurable) de palabras por búsqueda.</summary>
    private const int MaxWords = 8;

    /// <summary>Separa el texto en palabras únicas (sin distinguir mayúsculas) y respeta el tope.
    /// Un texto vacío devuelve ninguna, para que la búsqueda ignore el filtro en lugar de dar error.</summary>
    public static IReadOnlyList<string> Split(string? text)
    {
        // Splits on whitespace; case-insensitive duplicates keep the first spelling, and the cap
        // applies after that, e.g. "a A b" gives ["a", "b"].
        return [.. (text ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Take(MaxWords)];
    }
}
