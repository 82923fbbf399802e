using System.Windows;
using System.Windows.Media;
using SkiaSharp;

namespace ElmeRo.Desktop.Controls;

/// <summary>
/// The colours and animation speed the charts draw with. Colours are read from the application's
/// theme brushes each time, so a chart rebuilt after a theme change takes the new palette.
/// </summary>
public static class ChartPalette
{
    /// <summary>How long a chart animates a change: not at all while motion is off.</summary>
    public static TimeSpan Speed => Motion.Enabled ? TimeSpan.FromMilliseconds(300) : TimeSpan.Zero;

    /// <summary>Axis labels and legend text: the theme's secondary text colour.</summary>
    public static SKColor Text => Color("TextFillColorSecondaryBrush");

    /// <summary>Grid lines: the text colour, faint.</summary>
    public static SKColor Grid => Text.WithAlpha(40);

    /// <summary>The colour of the theme brush <paramref name="key"/> (e.g. "Accent.Teal"); gray when there is none.</summary>
    public static SKColor Color(string key) =>
        Application.Current?.TryFindResource(key) is SolidColorBrush { Color: var c }
            ? new SKColor(c.R, c.G, c.B, c.A)
            : SKColors.Gray;
}
