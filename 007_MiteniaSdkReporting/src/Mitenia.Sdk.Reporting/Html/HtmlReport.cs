namespace Mitenia.Sdk.Reporting.Html;

/// <summary>Rapport converti en HTML, prêt à être affiché, imprimé ou posé dans un fichier .html.</summary>
/// <param name="Html">Page HTML autonome (commençant par un <c>&lt;!DOCTYPE html&gt;</c>).</param>
/// <param name="Layout">Format de page du document, extrait de ses propriétés de section.</param>
public sealed record HtmlReport(string Html, PageLayout Layout);
