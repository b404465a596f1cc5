using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.ViewModels.Reports;

/// <summary>
/// Preset d'ouverture du wizard : pré-cadre un rapport courant depuis
/// un autre panel à l'ouverture. Propriétés null-tolérantes.
/// </summary>
public sealed record ReportPreset(ThirdType? Side = null, DateOnly? From = null, DateOnly? To = null,
    Guid? ThirdId = null, Guid? ProductId = null);

/// <summary>
/// Dimension de regroupement pour les rapports 2D (ligne × colonne).
/// </summary>
public sealed record ReportDimension(string Key, string Label,
    Func<ReportRow, (string RowLabel, string ColLabel)>? Group)
{
    /// <summary>Vrai pour la dimension détail : pas de regroupement 2D.</summary>
    public bool IsDetail => Group is null;
}

/// <summary>
/// Ligne de rapport : valeurs par clé de colonne et document source éventuel.
/// </summary>
public sealed record ReportRow(IReadOnlyDictionary<string, object> Values, Guid? DocumentId = null,
    DocumentType? DocumentType = null);

// ---------------------------------------------------------------------------
// Ratio intra-rapport : taux dérivé de cellules du MÊME rapport.
// ---------------------------------------------------------------------------

public sealed record ReportRatio(string Key, string Header, string Numerator, string Denominator)
{
    /// <summary>
    /// Colonne dérivée en pourcentage, largeur 100, non simple.
    /// </summary>
    public ReportColumn Column => new(Key, Header, ReportFormat.Percent, 100d, false);

    /// <summary>
    /// X/Y → pourcentage relatif arrondi à 1 décimale ; null si Y est 0.
    /// </summary>
    public static decimal? Compute(decimal numerator, decimal denominator)
        => denominator == 0 ? null : Math.Round(numerator / denominator * 100m, 1, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Value is already formatted with the column's StringFormat. It is "—" when the total is null, for
/// example a ratio whose summed denominator is 0, so the grid does not format it again.
/// </summary>
public sealed record ReportTotal(string Label, string Value);
