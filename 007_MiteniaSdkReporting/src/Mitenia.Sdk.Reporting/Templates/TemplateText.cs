namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>A line of text written by <see cref="TemplateDocumentBuilder"/>, with its formatting.</summary>
/// <param name="Text">Text, markers included (<c>{{Societe.Nom}}</c>).</param>
/// <param name="Bold">Bold text.</param>
/// <param name="Size">Font size in points.</param>
/// <param name="Right">Right-aligned paragraph.</param>
/// <param name="Color">Hexadecimal colour (<c>1F3864</c>), or none for the default colour.</param>
/// <param name="Italic">Italic text.</param>
public sealed record TemplateText(string Text, bool Bold = false, int Size = 9, bool Right = false, string? Color = null, bool Italic = false)
{
    /// <summary>Plain text in the default formatting.</summary>
    public static implicit operator TemplateText(string text) => new(text);
}
