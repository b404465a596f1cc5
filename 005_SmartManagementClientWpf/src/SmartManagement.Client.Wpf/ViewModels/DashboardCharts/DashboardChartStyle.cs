/*
 * Builds LiveCharts axes and series with a shared palette and number formatting for dashboard
 * charts. Callers pass decimal data, and each series builder converts it to double for plotting.
 * When formatting a tooltip or label, the builder casts the point's coordinate back to decimal and
 * hands it to the caller's format or label delegate. Column and row series can take a click
 * callback, which Clickable wires to the clicked point's index. Compact supplies the short number
 * text on value-axis labels.
 */
using System.Globalization;
using System.Windows;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using SkiaSharp;

namespace SmartManagement.Client.Wpf.ViewModels.DashboardCharts;

/// <summary>Shared colours and axis configurations so every dashboard chart reads as one design.</summary>
internal static class DashboardChartStyle
{
    /// <summary>
    /// Public series colours, so callers can pass them to Columns, Rows or DashedLine.
    /// </summary>
    public static readonly SKColor Sales = SKColor.Parse("#2A78D6");
    public static readonly SKColor Purchases = SKColor.Parse("#EB6834");
    public static readonly SKColor Margin = SKColor.Parse("#1BAF7A");
    public static readonly SKColor PreviousYear = SKColor.Parse("#9CA3AF");

    /// <summary>
    /// Private tones for axis label text and value-axis grid lines.
    /// </summary>
    private static readonly SKColor Muted = SKColor.Parse("#6B7280");
    private static readonly SKColor Grid = SKColor.Parse("#E5E7EB");

    /// <summary>
    /// MinStep 1 with ForceStepToMin fixes the step at exactly one, giving one label per category
    /// index; separators and ticks are switched off.
    /// </summary>
    public static Axis CategoryAxis(IList<string> labels, double textSize = 12)
    {
        return new Axis
        {
            Labels = labels,
            LabelsPaint = new SolidColorPaint(Muted),
            TextSize = textSize,
            SeparatorsPaint = null,
            TicksPaint = null,
            MinStep = 1,
            ForceStepToMin = true,
        };
    }

    public static Axis ValueAxis(IEnumerable<decimal>? values = null, double headroom = 0)
    {
        // A null sequence becomes an empty list, so both bounds below fall back to 0.
        var numbers = values?.Select(v => (double)v).ToList() ?? [];
        // Clamped to at most 0, so this only records whether any value is negative.
        var minimum = numbers.Count == 0 ? 0 : Math.Min(0, numbers.Min());
        var maximum = numbers.Count == 0 ? 0 : numbers.Max();
        // When nothing is negative the axis is pinned to start at 0; otherwise the lower limit is
        // left to the chart. Headroom stretches the top by a fraction of the largest value: values
        // 120 and 80 with headroom 0.1 give MaxLimit 132. Without positive headroom or a positive
        // maximum, the top is automatic.
        return new Axis
        {
            Labeler = static value => Compact(value),
            LabelsPaint = new SolidColorPaint(Muted),
            TextSize = 12,
            SeparatorsPaint = new SolidColorPaint(Grid) { StrokeThickness = 1 },
            TicksPaint = null,
            MinLimit = minimum < 0 ? null : 0,
            MaxLimit = headroom > 0 && maximum > 0 ? maximum * (1 + headroom) : null,
        };
    }

    public static LiveChartsCore.SkiaSharpView.ColumnSeries<double> Columns(
        string name,
        IEnumerable<decimal> values,
        SKColor color,
        Func<decimal, string> format,
        Action<int>? onClick = null)
    {
        // Tooltips cast the point's value back to decimal, so callers format in the type they
        // supplied.
        var series = new LiveChartsCore.SkiaSharpView.ColumnSeries<double>
        {
            Name = name,
            Values = new List<double>(values.Select(v => (double)v)),
            Fill = new SolidColorPaint(color),
            Stroke = null,
            MaxBarWidth = 22,
            Padding = 2,
            Rx = 4,
            Ry = 4,
            YToolTipLabelFormatter = point => format((decimal)point.Coordinate.PrimaryValue),
        };
        return Clickable(series, onClick);
    }

    /// <summary>
    /// Line series with no area fill, straight segments, a 6-on/4-off dash, and white-filled
    /// markers outlined in the series colour.
    /// </summary>
    public static LiveChartsCore.SkiaSharpView.LineSeries<double> DashedLine(string name, IEnumerable<decimal> values,
        SKColor color, Func<decimal, string> format) =>
        new()
        {
            Name = name,
            Values = new List<double>(values.Select(v => (double)v)),
            Fill = null,
            Stroke = new SolidColorPaint(color, 2) { PathEffect = new DashEffect(new float[] { 6, 4 }) },
            GeometrySize = 8,
            GeometryFill = new SolidColorPaint(SKColors.White),
            GeometryStroke = new SolidColorPaint(color, 2),
            LineSmoothness = 0,
            YToolTipLabelFormatter = point => format((decimal)point.Coordinate.PrimaryValue),
        };

    /// <summary>Horizontal bar chart with value labels, for "top list" panels.</summary>
    public static LiveChartsCore.SkiaSharpView.RowSeries<double> Rows(
        string name,
        IEnumerable<decimal> values,
        SKColor color,
        Func<decimal, string> format,
        Func<decimal, string> label,
        Action<int>? onClick = null)
    {
        // On horizontal bars the value runs along the x axis, so the tooltip formatter is set for
        // X; data labels use the separate label delegate.
        var series = new LiveChartsCore.SkiaSharpView.RowSeries<double>
        {
            Name = name,
            Values = new List<double>(values.Select(v => (double)v)),
            Fill = new SolidColorPaint(color),
            Stroke = null,
            MaxBarWidth = 18,
            Rx = 4,
            Ry = 4,
            DataLabelsPaint = new SolidColorPaint(SKColor.Parse("#374151")),
            DataLabelsSize = 11,
            DataLabelsPosition = DataLabelsPosition.Top,
            DataLabelsFormatter = point => label((decimal)point.Coordinate.PrimaryValue),
            XToolTipLabelFormatter = point => format((decimal)point.Coordinate.PrimaryValue),
        };
        return Clickable(series, onClick);
    }

    /// <summary>
    /// The constraint covers both ColumnSeries and RowSeries, which are bar series with
    /// rounded-rectangle geometry. Without a callback, the series is returned unchanged.
    /// </summary>
    private static TSeries Clickable<TSeries>(TSeries series, Action<int>? onClick)
        where TSeries : LiveChartsCore.BarSeries<double, LiveChartsCore.SkiaSharpView.Drawing.Geometries.RoundedRectangleGeometry,
            LiveChartsCore.SkiaSharpView.Drawing.Geometries.LabelGeometry>
    {
        if (onClick is not null)
        {
            series.ChartPointPointerDown += (_, point) =>
            {
                // Index is the position in Values, which follows the caller's input order, so the
                // caller can map a click back to its source item.
                if (point is not null) onClick(point.Index);
            };
        }
        return series;
    }

    /// <summary>Compact number for axes and data labels: 1.2 k / 320 k / 1.5 M.</summary>
    public static string Compact(double value)
    {
        var absolute = Math.Abs(value);
        // Thresholds test the absolute value, so negatives are abbreviated too: -2500 gives "-2.5
        // k", 1500000 gives "1.5 M" and 999 stays "999", with culture-specific separators.
        return absolute switch
        {
            >= 1_000_000 => (value / 1_000_000).ToString("0.#", CultureInfo.CurrentCulture) + " M",
            >= 1_000 => (value / 1_000).ToString("0.#", CultureInfo.CurrentCulture) + " k",
            _ => value.ToString("0.##", CultureInfo.CurrentCulture)
        };
    }
}
