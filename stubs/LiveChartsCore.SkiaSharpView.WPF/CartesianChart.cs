// A stand-in for the CartesianChart of LiveChartsCore.SkiaSharpView.WPF (not served here), written
// from its callers. It holds the series, axes and legend settings it is given and hands them to the
// served SKCartesianChart, which draws them to an image at the control's size; it draws again when
// any of them changes, and WPF renders it again when its size changes. No tooltip and no animation.
using System.Windows;
using System.Windows.Media;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.WPF;

/// <summary>A chart with X and Y axes.</summary>
public class CartesianChart : FrameworkElement
{
    /// <summary>The series drawn.</summary>
    public IEnumerable<ISeries> Series { get; set { field = value; InvalidateVisual(); } } = [];

    /// <summary>The horizontal axes.</summary>
    public IEnumerable<ICartesianAxis> XAxes { get; set { field = value; InvalidateVisual(); } } = [];

    /// <summary>The vertical axes.</summary>
    public IEnumerable<ICartesianAxis> YAxes { get; set { field = value; InvalidateVisual(); } } = [];

    /// <summary>How long a change animates.</summary>
    public TimeSpan AnimationsSpeed { get; set; }

    /// <summary>Where the tooltip shows, or hidden.</summary>
    public TooltipPosition TooltipPosition { get; set; }

    /// <summary>Where the legend shows, or hidden.</summary>
    public LegendPosition LegendPosition { get; set { field = value; InvalidateVisual(); } }

    /// <summary>The paint of the legend's text.</summary>
    public Paint? LegendTextPaint { get; set { field = value; InvalidateVisual(); } }

    /// <summary>The size of the legend's text.</summary>
    public double LegendTextSize { get; set { field = value; InvalidateVisual(); } }

    protected override void OnRender(DrawingContext dc) => ChartImage.Draw(dc, new SKCartesianChart
    {
        Series = Series,
        XAxes = XAxes,
        YAxes = YAxes,
        LegendPosition = LegendPosition,
        LegendTextPaint = LegendTextPaint,
        LegendTextSize = LegendTextSize,
    }, RenderSize);
}
