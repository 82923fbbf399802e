// A stand-in for WPF-UI's ControlAppearance (the library is not served here), written from its
// callers: the members the desktop's buttons and dialogs name.
namespace Wpf.Ui.Controls;

/// <summary>The role a button plays, which its style shows.</summary>
public enum ControlAppearance
{
    /// <summary>The main action.</summary>
    Primary,

    /// <summary>A side action, such as cancel.</summary>
    Secondary,

    /// <summary>A destructive action.</summary>
    Danger,
}
