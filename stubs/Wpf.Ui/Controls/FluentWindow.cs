// A stand-in for WPF-UI's FluentWindow (the library is not served here), written from its callers:
// the desktop's MainWindow derives from it. It is a plain WPF window.
namespace Wpf.Ui.Controls;

/// <summary>The main window's base type: an ordinary <see cref="System.Windows.Window"/>.</summary>
public class FluentWindow : System.Windows.Window
{
}
