namespace SmartManagement.Client.Wpf.ViewModels.DashboardCharts;

/// <summary>Trend tone of a KPI tile (neutral when there is nothing to compare against).</summary>
public enum KpiTrend
{
    /// <summary>Nothing to compare against.</summary>
    None,

    /// <summary>Moving in the good direction.</summary>
    Good,

    /// <summary>Moving in the bad direction.</summary>
    Bad,

    /// <summary>Moving, but not in a direction worth colouring.</summary>
    Neutral
}
