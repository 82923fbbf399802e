using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// Shows an adaptive element only when the grid is wider than the threshold
/// (collapsed otherwise). A non-positive width (not yet measured) counts as wide.
/// Parameter: "{minWidth}" or "{minWidth}|invert" to show it where it is NARROW
/// (adaptive groups swap inline filter controls for a compact dropdown).
/// </summary>
public sealed class WidthAtLeastConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var (min, invert) = Parse(parameter);
        // Width 0 occurs before the first layout pass; treating it as wide avoids a collapse and
        // expand flicker.
        var wide = value is double w && (w <= 0 || w >= min);
        // XOR with invert: wide without invert is Visible; narrow with invert is Visible.
        return (wide != invert) ? Visibility.Visible : Visibility.Collapsed;
    }

    internal static (double Min, bool Invert) Parse(object parameter)
    {
        // A missing or unparsable threshold gives 0, so every width counts as wide.
        var parts = (parameter as string ?? "0").Split('|');
        return (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var min) ? min : 0d,
            parts.Length > 1 && parts[1] == "invert");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
