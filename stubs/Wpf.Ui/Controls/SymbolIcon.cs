// A stand-in for WPF-UI's SymbolIcon (the library is not served here), written from its callers: it
// holds the Symbol it is given. The real control draws the glyph from the Fluent icon font, which
// is not here, so this one draws nothing.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>An icon naming a <see cref="SymbolRegular"/>.</summary>
public class SymbolIcon : FrameworkElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon));

    /// <summary>The symbol shown.</summary>
    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}
