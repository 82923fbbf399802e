using System.Globalization;
using System.Windows.Data;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// Appends the active filter count to a quick-filter button's caption while a
/// filter is active. Values: [0] base label, [1] ActiveFilterCount (0 = none active,
/// label untouched).
/// </summary>
public sealed class FilterLabelConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var label = values.Length > 0 ? values[0] as string ?? "" : "";
        // A non-int count, such as a long or a boxed string, counts as zero and leaves the label
        // bare.
        var count = values.Length > 1 && values[1] is int c ? c : 0;

        // For example, "Status" with 2 gives "Status (2)".
        return count > 0 ? $"{label} ({count})" : label;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return [];
    }
}
