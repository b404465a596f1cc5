namespace Mitenia.Sdk.Reporting;

/// <summary>Réglages des rapports, liés à la section de configuration <c>Reporting</c>.</summary>
public sealed class ReportOptions
{
    /// <summary>Dossier des modèles Word (.docx ou .dotx) ; par défaut « Modeles » à côté de l'application.</summary>
    public string TemplatesFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Modeles");
}
