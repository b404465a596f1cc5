namespace SmartManagement.Client.Wpf.Services.Spreadsheets;

/// <summary>Per-column formatting hints for spreadsheet exports.</summary>
public enum ExcelFormat
{
    Text,
    Date,
    Amount,
    Quantity,
    Percent,
    Integer
}
