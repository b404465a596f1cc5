namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>
/// Simple summary item used when a document model explicitly opts into total rows.
/// </summary>
/// <param name="Label">Summary label.</param>
/// <param name="Value">Summary value.</param>
public sealed record TemplateTotal(TemplateText Label, TemplateText Value);
