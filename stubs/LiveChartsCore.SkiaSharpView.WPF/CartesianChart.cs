// A stand-in for the CartesianChart of LiveChartsCore.SkiaSharpView.WPF (not served here), written
// from its callers. It is a renderer, so the stand-in only holds the series, axes and settings it is
// given and draws nothing.
using System.Windows;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;

namespace LiveChartsCore.SkiaSharpView.WPF;

/// <summary>A chart with X and Y axes.</summary>
public class CartesianChart : FrameworkElement
{
    /// <summary>The series drawn.</summary>
    public IEnumerable<ISeries> Series { get; set; } = [];

    /// <summary>The horizontal axes.</summary>
    public IEnumerable<ICartesianAxis> XAxes { get; set; } = [];

    /// <summary>The vertical axes.</summary>
    public IEnumerable<ICartesianAxis> YAxes { get; set; } = [];

    /// <summary>How long a change animates.</summary>
    public TimeSpan AnimationsSpeed { get; set; }

    /// <summary>Where the tooltip shows, or hidden.</summary>
    public TooltipPosition TooltipPosition { get; set; }

    /// <summary>Where the legend shows, or hidden.</summary>
    public LegendPosition LegendPosition { get; set; }

    /// <summary>The paint of the legend's text.</summary>
    public Paint? LegendTextPaint { get; set; }

    /// <summary>The size of the legend's text.</summary>
    public double LegendTextSize { get; set; }
}
