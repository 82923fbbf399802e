// A stand-in for WPF-UI's Button (the library is not served here), written from its callers: a WPF
// button that carries an Appearance. It draws as a standard WPF button; a style may read Appearance.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>A WPF button with a <see cref="ControlAppearance"/>.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Primary));

    /// <summary>The role of the button.</summary>
    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }
}
