/*
 * Draws a donut chart from a list of share rows, where each row becomes its own single-value pie
 * slice carrying the row's name, value and palette color. Setting Rows replaces the whole series
 * list, and tooltips and legend are hidden from construction on.
 */
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.WPF;
using ElmeRo.Core.ViewModels.Statistics;
using System.Windows;
using System.Windows.Controls;

namespace ElmeRo.Desktop.Controls;

public sealed class CardDonut : ContentControl
{
    public static readonly DependencyProperty RowsProperty = DependencyProperty.Register(
        nameof(Rows), typeof(IReadOnlyList<CardShareRow>), typeof(CardDonut),
        new PropertyMetadata(null, (d, _) => ((CardDonut)d).Rebuild()));

    private readonly PieChart _chart;

    public CardDonut()
    {
        _chart = new PieChart
        {
            FlowDirection = FlowDirection.LeftToRight,
            TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Hidden,
            LegendPosition = LiveChartsCore.Measure.LegendPosition.Hidden,
        };
        Content = _chart;
        Focusable = false;
        _chart.AnimationsSpeed = ChartPalette.Speed;
    }

    public IReadOnlyList<CardShareRow> Rows { get => (IReadOnlyList<CardShareRow>)GetValue(RowsProperty); set => SetValue(RowsProperty, value); }

    /// <summary>
    /// A null Rows gives an empty chart rather than failing. Every slice gets InnerRadius 48, which
    /// hollows the pie into a ring, so three rows with values 2, 1 and 1 fill half, a quarter and a
    /// quarter of the ring.
    /// </summary>
    private void Rebuild() => _chart.Series = [.. (Rows ?? Array.Empty<CardShareRow>()).Select(r => (ISeries)new PieSeries<double>
    {
        Name = r.Name,
        Values = new[] { r.Value },
        InnerRadius = 48,
        Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(ChartPalette.Color(r.Color)),
    })];
}
