namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>One column of a repeated table (<see cref="TemplateDocumentBuilder.Table"/>).</summary>
/// <param name="Header">Header text.</param>
/// <param name="Cell">Text of the value row, usually a marker such as <c>{{Lignes.Montant:N2}}</c>.</param>
/// <param name="Percent">Width, in percent of the page content width.</param>
/// <param name="Right">Right-aligned header and values (numbers).</param>
public sealed record TemplateTableColumn(string Header, string Cell, int Percent, bool Right);
