// A stand-in for WPF-UI's WindowBackdropType (the library is not served here), written from its
// callers, which ask for no backdrop.
namespace Wpf.Ui.Controls;

/// <summary>The material drawn behind a window.</summary>
public enum WindowBackdropType
{
    /// <summary>No backdrop material: the window's own background.</summary>
    None,
}
