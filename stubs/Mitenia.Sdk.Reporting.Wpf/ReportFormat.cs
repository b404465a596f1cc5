// Stands in for Mitenia.Sdk.Reporting.Wpf's ReportFormat (not served): the values the client names.
namespace Mitenia.Sdk.Reporting.Wpf;

public enum ReportFormat
{
    Pdf,
    Xlsx,
}
