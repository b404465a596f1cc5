// Stands in for Mitenia.Sdk.Reporting.Wpf's ReportPreview (the maker's preview window, not served):
// a plain window showing the rendered HTML page in a WebBrowser control.
using System.Windows;
using System.Windows.Controls;
using Mitenia.Sdk.Reporting.Html;

namespace Mitenia.Sdk.Reporting.Wpf;

public static class ReportPreview
{
    /// <summary>Opens the rendered report in a preview window.</summary>
    public static void Show(HtmlReport report, Window? owner, ReportPreviewOptions? options)
    {
        // The WebBrowser control renders in legacy mode without this header (no data URI images).
        var html = report.Html.Replace("<head>", "<head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" />");
        var browser = new WebBrowser();
        browser.Loaded += (_, _) => browser.NavigateToString(html);
        new Window { Title = "Aperçu", Owner = owner, Width = 900, Height = 1000, Content = browser }.Show();
    }
}
