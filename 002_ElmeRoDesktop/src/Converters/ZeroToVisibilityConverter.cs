using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// Shows the element when the bound value is zero (int) or empty (collection/null),
/// hides it otherwise (empty states, e.g. "no updates yet"). Parameter: pass
/// "invert" to flip: hide at zero, show when non-empty.
/// </summary>
public sealed class ZeroToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only int and ICollection are tested, so long, double, or a lazy IEnumerable that is not
        // an ICollection counts as non-zero.
        var isZero = value switch
        {
            int n => n == 0,
            ICollection c => c.Count == 0,
            null => true,
            _ => false,
        };

        // The "invert" check ignores case, unlike SafeImageConverter's exact match.
        if (parameter is string p && p.Equals("invert", StringComparison.OrdinalIgnoreCase))
        {
            isZero = !isZero;
        }

        return isZero ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
