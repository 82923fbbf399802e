namespace ElmeRo.Core.Navigation;

using System;

/// <summary>
/// A view that can ask the shell to switch screens.
/// </summary>
public interface INavigationSource
{
    /// <summary>Asks the shell to switch to the page with this key, e.g. "statistics".</summary>
    event EventHandler<string>? NavigateRequested;
}
