namespace ElmeRo.Core.Platform;

using System;
using ElmeRo.Core.Settings;

/// <summary>
/// App-wide theme control. A ViewModel holds the current mode and asks this to repaint; the
/// platform paints and raises <see cref="Changed"/>.
/// </summary>
public interface IThemeService
{
    /// <summary>The active mode. For <see cref="ThemeMode.System"/>, read <see cref="IsDark"/>.</summary>
    ThemeMode Mode { get; }

    /// <summary>Whether the dark palette is live.</summary>
    bool IsDark { get; }

    /// <summary>Switches mode and repaints.</summary>
    void Apply(ThemeMode mode);

    /// <summary>Raised after a repaint.</summary>
    event EventHandler? Changed;
}
