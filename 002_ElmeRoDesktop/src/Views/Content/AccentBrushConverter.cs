/*
 * Turns an accent key string into a brush for XAML bindings, looking first in a small built-in
 * table and then in application resources, with gray as the fallback; converting back does
 * nothing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ElmeRo.Desktop.Views.Content;

public sealed class AccentBrushConverter : IValueConverter
{
    /// <summary>
    /// Ordinal keys make lookups case-sensitive; these two accents are served from here before any
    /// resource lookup.
    /// </summary>
    private static readonly Dictionary<string, Brush> Extra = new Dictionary<string, Brush>(StringComparer.Ordinal)
    {
        ["Accent.Yellow"] = Frozen(245, 159, 0),
        ["Accent.Gray"] = Frozen(134, 142, 150)
    };

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush is immutable, so the same instance can be shared by every binding.
        brush.Freeze();

        return brush;
    }

    public object Convert(object? value, Type t, object? p, CultureInfo c)
    {
        if (value is not string accent)
        {
            return Brushes.Gray;
        }

        if (Extra.TryGetValue(accent, out Brush? brush))
        {
            return brush;
        }

        return Application.Current?.TryFindResource(accent) as Brush ?? Brushes.Gray;
    }

    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => Binding.DoNothing;
}
