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
