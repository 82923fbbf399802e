namespace ElmeRo.Core.Platform;

using System;

/// <summary>
/// Lets ViewModels hand work to the UI thread without referencing a UI framework, and lets tests
/// substitute a synchronous implementation.
/// </summary>
public interface IUiDispatcher
{
    /// <summary>Runs <paramref name="action"/> on the UI thread.</summary>
    void Post(Action action);
}
