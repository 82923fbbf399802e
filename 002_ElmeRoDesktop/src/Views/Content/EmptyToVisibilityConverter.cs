/*
 * Shows an element when the bound value is empty and collapses it otherwise; the converter
 * parameter "invert", in any letter case, swaps the result.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ElmeRo.Desktop.Views.Content;

public sealed class EmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type t, object? p, CultureInfo c)
    {
        // Null, an empty string, a collection with Count 0 and the int 0 count as empty; any other
        // value, e.g. a boxed long 0, does not.
        bool empty = value switch
        {
            null => true,
            string s => s.Length == 0,
            ICollection col => col.Count == 0,
            int n => n == 0,
            _ => false,
        };

        if (p is string mode && mode.Equals("invert", StringComparison.OrdinalIgnoreCase))
        {
            empty = !empty;
        }

        return empty ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => Binding.DoNothing;
}
