/*
 * Gives any TextBlock whose text is cut off by trimming a tooltip that holds its full text.
 * Register hooks a class-wide MouseEnter handler for TextBlock once, including events already
 * marked handled. On each entry, Update measures the text and either sets the tooltip or removes
 * one it set earlier. A private IsAuto flag marks the tooltips made here, so tooltips set
 * elsewhere are never replaced or cleared.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ElmeRo.Desktop.Controls;

public static class TrimToolTip
{
    private static readonly DependencyProperty IsAutoProperty =
        DependencyProperty.RegisterAttached("IsAuto", typeof(bool), typeof(TrimToolTip), new PropertyMetadata(false));

    private static bool _registered;

    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(TextBlock), UIElement.MouseEnterEvent, new MouseEventHandler(OnMouseEnter), true);
    }

    private static void OnMouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is not TextBlock tb) return;
        // Never let a failure here escape — throwing inside an event handler can tear the whole app down.
        try { Update(tb); } catch (Exception) { /* best-effort */ }
    }

    private static void Update(TextBlock tb)
    {
        var auto = (bool)tb.GetValue(IsAutoProperty);
        // Don't touch an explicitly set tooltip.
        if (!auto && tb.ToolTip != null) return;

        if (IsTrimmed(tb))
        {
            tb.ToolTip = tb.Text;
            tb.SetValue(IsAutoProperty, true);
        }
        else if (auto)
        {
            tb.ClearValue(FrameworkElement.ToolTipProperty);
            tb.ClearValue(IsAutoProperty);
        }
    }

    public static bool IsTrimmed(TextBlock tb)
    {
        // Text can only count as trimmed if it is single-line, has trimming enabled and is
        // non-empty.
        if (tb.TextTrimming == TextTrimming.None
            || tb.TextWrapping != TextWrapping.NoWrap
            || string.IsNullOrEmpty(tb.Text))
            return false;

        var ft = new FormattedText(
            tb.Text,
            CultureInfo.CurrentUICulture,
            tb.FlowDirection,
            new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
            tb.FontSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(tb).PixelsPerDip);

        // The measured width is compared against the space inside the horizontal padding, with a
        // half-pixel allowance. For example, ActualWidth 100 with padding 4 and 4 gives a limit of
        // 92.5, so text measuring 92.4 fits and text measuring 93 counts as trimmed.
        return ft.WidthIncludingTrailingWhitespace > tb.ActualWidth - tb.Padding.Left - tb.Padding.Right + .5;
    }
}
