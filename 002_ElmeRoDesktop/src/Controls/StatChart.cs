/*
 * Renders a cartesian chart from a ChartData value as stacked areas, stacked columns or lines,
 * chosen by the data's kind. Changing Data or IsRightToLeft, loading the control and an
 * application theme change all run Rebuild, which replaces the series, both axes and the legend
 * settings wholesale. The chart itself always lays out left to right; right-to-left comes from
 * reversing values and labels and moving the Y axis to the end side.
 */
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.WPF;
using ElmeRo.Core.Overview;
using ElmeRo.Core.ViewModels.Statistics;
using SkiaSharp;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Appearance;

namespace ElmeRo.Desktop.Controls;

public sealed class StatChart : ContentControl
{
    public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
        nameof(Data), typeof(ChartData), typeof(StatChart),
        new PropertyMetadata(ChartData.Empty, (d, _) => ((StatChart)d).Rebuild()));

    public static readonly DependencyProperty IsRightToLeftProperty = DependencyProperty.Register(
        nameof(IsRightToLeft), typeof(bool), typeof(StatChart),
        new PropertyMetadata(false, (d, _) => ((StatChart)d).Rebuild()));

    private readonly CartesianChart _chart;

    public StatChart()
    {
        _chart = new CartesianChart { FlowDirection = FlowDirection.LeftToRight, TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Hidden };
        Content = _chart;
        Focusable = false;
        _chart.AnimationsSpeed = ChartPalette.Speed;

        // The static theme event is subscribed only while the control is loaded and released on
        // Unloaded, so it does not keep the control alive. Loaded also rebuilds, so the paints
        // come from the palette current at that moment.
        Loaded += (_, _) => { ApplicationThemeManager.Changed += OnTheme; Rebuild(); };
        Unloaded += (_, _) => ApplicationThemeManager.Changed -= OnTheme;
    }

    public ChartData Data { get => (ChartData)GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public bool IsRightToLeft { get => (bool)GetValue(IsRightToLeftProperty); set => SetValue(IsRightToLeftProperty, value); }

    private void OnTheme(ApplicationTheme theme, System.Windows.Media.Color accent) =>
        Dispatcher.BeginInvoke(new Action(Rebuild));

    private void Rebuild()
    {
        var data = Data ?? ChartData.Empty;
        var rtl = IsRightToLeft;

        // Values and labels are reversed by the same rule so they stay paired: labels [A, B, C]
        // with values [1, 2, 3] become [C, B, A] and [3, 2, 1] under RTL, putting the first
        // category at the right edge.
        IReadOnlyList<T> RtlOrder<T>(IReadOnlyList<T> xs) => rtl ? [.. xs.Reverse()] : xs;
        _chart.Series = [.. data.Series.Select(s => Series(data.Kind, s, RtlOrder(s.Values).ToArray()))];

        var text = ChartPalette.Text;
        _chart.XAxes = new[]
        {
            new Axis
            {
                Labels = [.. RtlOrder(data.Labels)],
                LabelsPaint = new SolidColorPaint(text),
                TextSize = 11,
                MinStep = 1,
                ForceStepToMin = false,
            }
        };
        _chart.YAxes = new[]
        {
            new Axis
            {
                // Stacked kinds pin the baseline at zero, while lines leave MinLimit null so the
                // axis scales to the data's own range.
                MinLimit = data.Kind != ChartKind.Lines ? 0 : null,
                Position = rtl ? LiveChartsCore.Measure.AxisPosition.End : LiveChartsCore.Measure.AxisPosition.Start,
                Labeler = v => Formatters.Number((decimal)Math.Round(v)),
                LabelsPaint = new SolidColorPaint(text),
                SeparatorsPaint = new SolidColorPaint(ChartPalette.Grid) { StrokeThickness = 1f },
                TextSize = 11,
            }
        };
        // The legend appears at the bottom only for two or more series and stays hidden for zero
        // or one.
        _chart.LegendPosition = data.Series.Count > 1 ? LiveChartsCore.Measure.LegendPosition.Bottom : LiveChartsCore.Measure.LegendPosition.Hidden;
        _chart.LegendTextPaint = new SolidColorPaint(text);
        _chart.LegendTextSize = 12;
    }

    /// <summary>
    /// Stacked area gets a fill at alpha 70 of 255 under a 2px stroke. Stacked columns are capped
    /// at 28px wide with 3px rounded corners. Every other kind falls through to an unfilled line,
    /// dashed 6 on and 5 off when the series asks for it. GeometrySize 0 hides point markers.
    /// </summary>
    private static ISeries Series(ChartKind kind, ChartSeries s, double[] values)
    {
        var c = ChartPalette.Color(s.Color);
        switch (kind)
        {
            case ChartKind.StackedArea:
                return new StackedAreaSeries<double>
                {
                    Name = s.Label,
                    Values = values,
                    GeometrySize = 0,
                    LineSmoothness = .6,
                    Fill = new SolidColorPaint(c.WithAlpha(70)),
                    Stroke = new SolidColorPaint(c) { StrokeThickness = 2 },
                };
            case ChartKind.StackedColumns:
                return new StackedColumnSeries<double>
                {
                    Name = s.Label,
                    Values = values,
                    Fill = new SolidColorPaint(c),
                    MaxBarWidth = 28,
                    Rx = 3,
                    Ry = 3,
                };
            default:
                {
                    var stroke = new SolidColorPaint(c) { StrokeThickness = 2 };
                    if (s.Dashed) stroke.PathEffect = new DashEffect([6f, 5f], 0);
                    return new LineSeries<double>
                    {
                        Name = s.Label,
                        Values = values,
                        GeometrySize = 0,
                        LineSmoothness = .6,
                        Fill = null,
                        Stroke = stroke,
                    };
                }
        }
    }
}
