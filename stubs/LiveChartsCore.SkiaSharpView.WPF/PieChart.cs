// A stand-in for the PieChart of LiveChartsCore.SkiaSharpView.WPF (not served here), written from
// its callers. It is a renderer, so the stand-in only holds the series and settings it is given and
// draws nothing.
using System.Windows;
using LiveChartsCore.Measure;

namespace LiveChartsCore.SkiaSharpView.WPF;

/// <summary>A pie or ring chart.</summary>
public class PieChart : FrameworkElement
{
    /// <summary>The series drawn, one slice each.</summary>
    public IEnumerable<ISeries> Series { get; set; } = [];

    /// <summary>How long a change animates.</summary>
    public TimeSpan AnimationsSpeed { get; set; }

    /// <summary>Where the tooltip shows, or hidden.</summary>
    public TooltipPosition TooltipPosition { get; set; }

    /// <summary>Where the legend shows, or hidden.</summary>
    public LegendPosition LegendPosition { get; set; }
}
