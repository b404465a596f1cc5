// Stands in for Mitenia.Sdk.Reporting.Wpf's ReportDocument (not served): the members the client reads.
namespace Mitenia.Sdk.Reporting.Wpf;

public sealed record ReportDocument(string FileName, ReportFormat Format, byte[] Content);
