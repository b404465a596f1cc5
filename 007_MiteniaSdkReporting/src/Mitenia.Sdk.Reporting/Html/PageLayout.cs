namespace Mitenia.Sdk.Reporting.Html;

/// <summary>
/// Géométrie d'une page prête à imprimer : taille de la feuille et marges, toutes en millimètres.
/// </summary>
/// <param name="Width">Largeur de la feuille en millimètres.</param>
/// <param name="Height">Hauteur de la feuille en millimètres.</param>
/// <param name="Top">Marge du haut en millimètres.</param>
/// <param name="Right">Marge de droite en millimètres.</param>
/// <param name="Bottom">Marge du bas en millimètres.</param>
/// <param name="Left">Marge de gauche en millimètres.</param>
public sealed record PageLayout(double Width, double Height, double Top, double Right, double Bottom, double Left)
{
    /// <summary>Feuille A4 portrait (210 × 297 mm) avec 20 mm de marge sur les quatre côtés.</summary>
    public static readonly PageLayout A4 = new(210, 297, 20, 20, 20, 20);
}
