using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// Maps a helper tone key (success/warning/danger/accent/neutral) to a foreground or
/// background brush via the themed <c>Tone.{tone}.Fg/.Bg</c> resources.
/// Parameter: "bg" for the tinted background brush, anything else (including no
/// parameter) for the foreground brush.
/// </summary>
public sealed class ToneBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Without a tone, the background is transparent and the foreground is the normal text
        // brush, so untoned text looks plain.
        if (value is not string tone || string.IsNullOrEmpty(tone))
        {
            return parameter as string == "bg"
                ? Brushes.Transparent
                : (Application.Current?.TryFindResource("TextFillColorPrimaryBrush") as Brush) ?? Brushes.Black;
        }

        // For example, tone "warning" with "bg" looks up "Tone.warning.Bg"; the tone is
        // case-sensitive as given.
        var key = $"Tone.{tone}.{(parameter as string == "bg" ? "Bg" : "Fg")}";
        // A tone with no matching resource paints gray.
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
