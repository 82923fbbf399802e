using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// Autohide grid column: a fixed star width while the grid is at least
/// <c>threshold</c> wide, otherwise zero width (Visibility.Hidden
/// would keep the column's reserved width and clip the remaining controls instead).
/// Parameter: "{thresholdWidth}|{starWidth}".
/// </summary>
public sealed class WidthColumnConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var parts = (parameter as string ?? "0|1").Split('|');
        // Unlike WidthAtLeastConverter, a malformed parameter here throws FormatException during
        // binding.
        var min = double.Parse(parts[0], CultureInfo.InvariantCulture);
        var star = parts.Length > 1
            ? double.Parse(parts[1], CultureInfo.InvariantCulture)
            : 1;

        // For example, with "600|2", width 800 gives 2*, width 400 gives 0, and width 0 (not
        // measured yet) gives 2*.
        return (value is double w && (w <= 0 || w >= min))
            ? new GridLength(star, GridUnitType.Star)
            : new GridLength(0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
