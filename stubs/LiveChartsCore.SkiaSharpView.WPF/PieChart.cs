// A stand-in for the PieChart of LiveChartsCore.SkiaSharpView.WPF (not served here), written from
// its callers. It holds the series and legend setting it is given and hands them to the served
// SKPieChart, which draws them to an image at the control's size; it draws again when either
// changes, and WPF renders it again when its size changes. No tooltip and no animation.
using System.Windows;
using System.Windows.Media;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;

namespace LiveChartsCore.SkiaSharpView.WPF;

/// <summary>A pie or ring chart.</summary>
public class PieChart : FrameworkElement
{
    /// <summary>The series drawn, one slice each.</summary>
    public IEnumerable<ISeries> Series { get; set { field = value; InvalidateVisual(); } } = [];

    /// <summary>How long a change animates.</summary>
    public TimeSpan AnimationsSpeed { get; set; }

    /// <summary>Where the tooltip shows, or hidden.</summary>
    public TooltipPosition TooltipPosition { get; set; }

    /// <summary>Where the legend shows, or hidden.</summary>
    public LegendPosition LegendPosition { get; set { field = value; InvalidateVisual(); } }

    protected override void OnRender(DrawingContext dc) =>
        ChartImage.Draw(dc, new SKPieChart { Series = Series, LegendPosition = LegendPosition }, RenderSize);
}
