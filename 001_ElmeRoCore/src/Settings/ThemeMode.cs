namespace ElmeRo.Core.Settings;

/// <summary>How the app decides between its light and dark palettes.</summary>
public enum ThemeMode
{
    /// <summary>Follow the operating system's current theme.</summary>
    System,

    /// <summary>Always the light palette.</summary>
    Light,

    /// <summary>Always the dark palette.</summary>
    Dark,
}
