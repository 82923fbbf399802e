using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Overview;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// "Page {0} of {1} ({2} results)" with locale digit grouping (Formatters.Number).
/// Values: [0] CurrentPage, [1] TotalPages, [2] TotalResults; page numbers are shown
/// as at least 1.
/// </summary>
public sealed class PageOfConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing or non-int value reads as 0; page numbers are then clamped to 1, but the
        // result count stays 0.
        int At(int i) => values.Length > i && values[i] is int n ? n : 0;

        // Without a "Loc" resource, for example in the designer, the caption is empty.
        if (Application.Current?.TryFindResource("Loc") is not ILocalizer loc)
        {
            return "";
        }

        // The count goes through decimal for locale grouping, so 12345 shows with the culture's
        // thousands separator.
        return loc.Format("Common_PageOf", Math.Max(1, At(0)), Math.Max(1, At(1)), Formatters.Number((decimal)At(2)))!;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return [];
    }
}
