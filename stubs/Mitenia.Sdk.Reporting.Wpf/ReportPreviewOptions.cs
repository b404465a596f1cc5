// Stands in for Mitenia.Sdk.Reporting.Wpf's ReportPreviewOptions (not served): the client only passes it along.
namespace Mitenia.Sdk.Reporting.Wpf;

public sealed class ReportPreviewOptions;
