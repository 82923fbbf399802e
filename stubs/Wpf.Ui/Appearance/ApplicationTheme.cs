// A stand-in for WPF-UI's ApplicationTheme (the library is not served here), written from its
// callers, which switch between the light and the dark palette.
namespace Wpf.Ui.Appearance;

/// <summary>The palette the app is painted in.</summary>
public enum ApplicationTheme
{
    /// <summary>Dark text on a light background.</summary>
    Light,

    /// <summary>Light text on a dark background.</summary>
    Dark,
}
