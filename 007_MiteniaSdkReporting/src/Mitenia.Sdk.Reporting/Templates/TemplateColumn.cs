namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>One column of a layout row (<see cref="TemplateDocumentBuilder.Columns"/>).</summary>
/// <param name="Percent">Width, in percent of the page content width.</param>
/// <param name="Lines">Lines of the column, one paragraph each.</param>
/// <param name="Boxed">Draws a border around the column.</param>
public sealed record TemplateColumn(int Percent, IEnumerable<TemplateText> Lines, bool Boxed = false);
