// A stand-in for WPF-UI's ApplicationAccentColorManager (the library is not served here), written
// from its callers: it keeps the accent colour the app sets, which the theme manager's Changed
// event hands on.
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>Holds the application's accent colour.</summary>
public static class ApplicationAccentColorManager
{
    /// <summary>The accent set last; the Windows accent colour before any.</summary>
    internal static Color Accent { get; private set; } = System.Windows.SystemParameters.WindowGlassColor;

    /// <summary>
    /// Sets the accent colour. The stand-in uses the same accent in both themes and never takes the
    /// Windows glass colour, so <paramref name="theme"/> and <paramref name="systemGlassColor"/>
    /// change nothing here.
    /// </summary>
    public static void Apply(Color color, ApplicationTheme theme, bool systemGlassColor)
    {
        Accent = color;
    }
}
