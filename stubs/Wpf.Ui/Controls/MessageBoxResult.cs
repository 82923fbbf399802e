// A stand-in for WPF-UI's MessageBoxResult (the library is not served here), written from its
// callers, which check for Primary.
namespace Wpf.Ui.Controls;

/// <summary>How a <see cref="MessageBox"/> was closed.</summary>
public enum MessageBoxResult
{
    /// <summary>Closed without the primary button: the close button, Escape or the window's X.</summary>
    None,

    /// <summary>The primary button was clicked.</summary>
    Primary,
}
