using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// One strength meter segment's fill: segment N (parameter = 1..5) lights up in the
/// strength level's own accent brush once the strength (converter value 0) reaches N,
/// and stays a faint neutral track segment otherwise. Takes the level's accent theme
/// key (converter value 1) as its second binding value; a null key falls back to
/// Accent.Gray, an unresolvable one to plain gray. Strength 0 lights nothing.
/// </summary>
public sealed class StrengthSegmentConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-int values count as strength 0, which leaves every segment unlit.
        var strength = values.Length > 0 && values[0] is int s ? s : 0;
        var accentKey = values.Length > 1 ? values[1] as string : null;
        // An unparsable segment index defaults to 1.
        var filled = int.TryParse(parameter as string, out var n) ? n : 1;

        // Shared theme brush with an explicit fallback; unlit segments get a faint gray track.
        var fillKey = strength >= filled && accentKey is not null ? accentKey : "Accent.Gray";
        var fill = Application.Current?.TryFindResource(fillKey) as Brush ?? Brushes.Gray;

        // The unlit track is a new, unfrozen brush on every call, with alpha 64 (about 25%).
        return strength >= filled ? fill : new SolidColorBrush(Color.FromArgb(64, 134, 142, 150));
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return [];
    }
}
