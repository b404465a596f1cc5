namespace SmartManagement.Client.Wpf.ViewModels.Reports;

/// <summary>Per-column display/export hints for the reporting grids.</summary>
public enum ReportFormat
{
    Text,
    Date,
    Amount,
    Quantity,
    Percent,
    Integer
}

/// <summary>
/// Colonne d'état : clé de la valeur dans la ligne, en-tête, format, largeur affichée (en pixels, sert aussi de
/// poids à l'impression) et colonne sommée dans les totaux et les regroupements.
/// </summary>
public sealed record ReportColumn(string Key, string Header, ReportFormat Format, double Width, bool Summed = false)
{
    /// <summary>Valeur numérique, alignée à droite.</summary>
    public bool IsNumber => Format is ReportFormat.Amount or ReportFormat.Quantity or ReportFormat.Percent or ReportFormat.Integer;

    /// <summary>Format .NET des valeurs (grille, totaux, modèle imprimé) ; aucun pour le texte.</summary>
    public string? StringFormat => Format switch
    {
        ReportFormat.Date => "dd/MM/yyyy",
        ReportFormat.Amount or ReportFormat.Quantity => "N2",
        ReportFormat.Percent => "N1",
        ReportFormat.Integer => "N0",
        _ => null
    };
}
