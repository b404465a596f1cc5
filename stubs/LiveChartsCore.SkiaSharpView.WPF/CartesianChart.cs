// Remplace LiveChartsCore.SkiaSharpView.WPF.CartesianChart (paquet non servi) : les propriétés que les vues de 005
// lient, sans tracé ; le contrôle dessine un cadre et le nom des séries à la place du graphique.
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The axes and LegendPosition are stored here but never read. LiveCharts draws axes and,
    /// unless the legend is hidden, a legend from these values.
    /// </summary>
    public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
        nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart));

    public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
        nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart));

    public static readonly DependencyProperty LegendPositionProperty = DependencyProperty.Register(
        nameof(LegendPosition), typeof(LegendPosition), typeof(CartesianChart),
        new FrameworkPropertyMetadata(LegendPosition.Hidden));

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? XAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? YAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
    }

    public LegendPosition LegendPosition
    {
        get => (LegendPosition)GetValue(LegendPositionProperty);
        set => SetValue(LegendPositionProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var frame = new Rect(RenderSize);
        drawingContext.DrawRectangle(null, new Pen(Brushes.LightGray, 1), frame);

        var names = string.Join(" · ", (Series ?? []).Select(s => s.Name).Where(n => !string.IsNullOrEmpty(n)));
        var text = new FormattedText(names.Length == 0 ? "Graphique" : names, CultureInfo.CurrentUICulture,
            FlowDirection, new Typeface("Segoe UI"), 12, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, frame.Width - 8),
        };
        drawingContext.DrawText(text, new Point(4, Math.Max(0, (frame.Height - text.Height) / 2)));
    }
}
