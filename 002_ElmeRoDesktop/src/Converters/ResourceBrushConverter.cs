using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// Resolves a semantic accent/status KEY to a <see cref="Brush"/>. The value may be a
/// raw hex color ("#RRGGBB", as shipped by backend metadata verbatim) or the name of a
/// shared theme brush resource. Pass "tint" as parameter for a faint (low alpha) brush
/// of the same color.
/// </summary>
public sealed class ResourceBrushConverter : IValueConverter
{
    /// <summary>
    /// The color behind an accent/status value, whether it is a backend hex or a theme brush
    /// name. Null only when the name is unknown or unparsable.
    /// </summary>
    public static Color? ColorOf(string? value)
    {
        // Empty or whitespace input gives null so Convert falls back to gray.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (value.StartsWith('#'))
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(value);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        // Only a SolidColorBrush yields a color here; a gradient resource with this name returns
        // null, and Convert then paints gray.
        return Application.Current?.TryFindResource(value) is SolidColorBrush themeBrush
            ? themeBrush.Color
            : null;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var tint = parameter is string p && p.Equals("tint", StringComparison.OrdinalIgnoreCase);
        // Theme names without tint return the resource brush itself, which may be a gradient or
        // other non-solid brush; hex values and tints always build a new solid brush.
        if (!tint && value is string key && !key.StartsWith('#'))
        {
            if (Application.Current?.TryFindResource(key) is Brush themeBrush)
            {
                return themeBrush;
            }
        }

        var c = ColorOf(value as string) ?? Colors.Gray;
        // Alpha 38 of 255 is roughly 15% opacity; the RGB channels are kept as they are.
        var brush = new SolidColorBrush(tint ? Color.FromArgb(38, c.R, c.G, c.B) : c);
        // Frozen so the brush can be shared across bindings and threads without change tracking.
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
