/*
 * Hands a bound date to the target as a nullable date, and writes a value back only when the
 * target holds a real date.
 */
using System.Globalization;
using System.Windows.Data;

namespace ElmeRo.Desktop.Converters;

public sealed class NullableDateConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value as DateTime?;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or any non-date value returns Binding.DoNothing, so clearing the control leaves the
        // source's stored date unchanged.
        return value is DateTime dt ? dt : (object)Binding.DoNothing;
    }
}
