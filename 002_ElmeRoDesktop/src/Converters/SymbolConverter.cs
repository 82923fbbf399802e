using System.Globalization;
using System.Windows.Data;
using Wpf.Ui.Controls;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// Converts a <see cref="SymbolRegular"/> enum member name (as shipped by backend
/// metadata, e.g. <c>"PersonSatisfied48Regular"</c>) into the enum value itself
/// for <see cref="SymbolIcon.Symbol"/> binding.
/// </summary>
public sealed class SymbolConverter : IValueConverter
{
    /// <summary>
    /// Resolves the member by name via <see cref="Enum.TryParse"/>. Falls back to a
    /// fixed generic symbol so a stale/unknown value never renders broken.
    /// </summary>
    public static SymbolRegular Parse(string? name)
    {
        // Enum.TryParse also accepts numeric strings and comma-separated names, so "5" yields
        // whatever member has that value rather than the fallback; null or an empty name falls
        // back to Rocket20.
        return Enum.TryParse<SymbolRegular>(name, out var symbol)
            ? symbol
            : SymbolRegular.Rocket20;
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Parse(value as string);
    }

    /// <summary>
    /// One-way only; DoNothing leaves the source untouched if a two-way binding pushes back.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
