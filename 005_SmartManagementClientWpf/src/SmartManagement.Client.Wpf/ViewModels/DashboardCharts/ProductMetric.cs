namespace SmartManagement.Client.Wpf.ViewModels.DashboardCharts;

/// <summary>The metric the products chart ranks on.</summary>
public enum ProductMetric
{
    Revenue,
    Quantity,
    Margin
}
