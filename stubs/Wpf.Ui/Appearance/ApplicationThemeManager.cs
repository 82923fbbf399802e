// A stand-in for WPF-UI's ApplicationThemeManager (the library is not served here), written from its
// callers. It really swaps the palette: Apply replaces the theme brushes in the application's
// resources, so every DynamicResource to them repaints, and raises Changed.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>Applies the light or dark palette to the whole application.</summary>
public static class ApplicationThemeManager
{
    /// <summary>The theme brushes the desktop names, each in its light and its dark colour.</summary>
    private static readonly (string Key, Color Light, Color Dark)[] Palette =
    [
        ("ApplicationBackgroundBrush", Color.FromRgb(0xFA, 0xFA, 0xFA), Color.FromRgb(0x20, 0x20, 0x20)),
        ("TextFillColorPrimaryBrush", Color.FromRgb(0x1A, 0x1A, 0x1A), Color.FromRgb(0xFF, 0xFF, 0xFF)),
        ("TextFillColorSecondaryBrush", Color.FromRgb(0x5F, 0x5F, 0x5F), Color.FromRgb(0xC5, 0xC5, 0xC5)),
    ];

    private static ApplicationTheme _theme = ApplicationTheme.Light;

    /// <summary>Raised after a palette is applied, with the theme and the current accent colour.</summary>
    public static event Action<ApplicationTheme, Color>? Changed;

    /// <summary>The theme applied last; light before any.</summary>
    public static ApplicationTheme GetAppTheme() => _theme;

    /// <summary>
    /// Puts the palette of <paramref name="theme"/> into the application's resources. The stand-in
    /// draws no backdrop material and keeps the accent set through
    /// <see cref="ApplicationAccentColorManager"/>, so <paramref name="backdrop"/> and
    /// <paramref name="updateAccent"/> change nothing here.
    /// </summary>
    public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop, bool updateAccent)
    {
        _theme = theme;
        if (Application.Current is { } app)
        {
            foreach (var (key, light, dark) in Palette)
            {
                var brush = new SolidColorBrush(theme == ApplicationTheme.Dark ? dark : light);
                brush.Freeze();
                app.Resources[key] = brush;
            }
        }
        Changed?.Invoke(theme, ApplicationAccentColorManager.Accent);
    }
}
