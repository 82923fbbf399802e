namespace ElmeRo.Core.Platform;

using System;

/// <summary>
/// Something that can route cross-page actions app-wide.
/// </summary>
public interface IRequestsNavigation
{
    /// <summary>Raised when a surface asks to route elsewhere.</summary>
    event EventHandler<PageRequest>? NavigationRequested;
}
