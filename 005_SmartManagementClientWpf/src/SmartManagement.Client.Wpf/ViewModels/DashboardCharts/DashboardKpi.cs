using System.Globalization;

namespace SmartManagement.Client.Wpf.ViewModels.DashboardCharts;

/// <summary>
/// Tuile d'indicateur du tableau de bord : valeur de la période et, en comparaison, l'évolution sur la même période
/// de l'année précédente (en %, ou en points pour un taux) avec sa tonalité.
/// </summary>
public sealed record DashboardKpi(string Title, string Value, string Hint, string? Change, KpiTrend Trend)
{
    /// <summary>Vrai si une évolution est affichée.</summary>
    public bool HasChange => Change is not null;

    /// <param name="positiveIsGood">Une hausse est bonne (vrai), mauvaise (faux) ou sans jugement (null).</param>
    /// <param name="isPoints">Taux : l'écart se lit en points, pas en pourcentage d'évolution.</param>
    public static DashboardKpi Create(string title, string value, decimal? current, decimal? previous, bool compare,
        string hint, bool? positiveIsGood = true, bool isPoints = false)
    {
        if (!compare || current is not { } now || previous is not { } before || (!isPoints && before == 0))
            return new DashboardKpi(title, value, hint, null, KpiTrend.None);

        var delta = isPoints ? now - before : (now - before) / Math.Abs(before) * 100m;
        var change = delta.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + (isPoints ? " pt" : " %") + " vs N-1";
        var trend = delta == 0 || positiveIsGood is null
            ? KpiTrend.Neutral
            : (delta > 0) == positiveIsGood ? KpiTrend.Good : KpiTrend.Bad;
        return new DashboardKpi(title, value, hint, change, trend);
    }
}
