namespace SmartManagement.Client.Wpf.ViewModels.DashboardCharts;

/// <summary>The date range the dashboard's figures are computed over.</summary>
public enum DashboardPeriod
{
    /// <summary>The trailing year.</summary>
    Last12Months,

    /// <summary>The current exercice.</summary>
    CurrentExercice,

    /// <summary>The calendar year containing today.</summary>
    CurrentYear,

    /// <summary>The calendar quarter containing today.</summary>
    CurrentQuarter,

    /// <summary>An explicit date range.</summary>
    Custom
}
