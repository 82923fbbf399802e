namespace ElmeRo.Core.Navigation;

using System;

/// <summary>
/// A screen that can ask the shell to open a page as its own screen. Same idiom as
/// <see cref="INavigationSource"/>: a plain event.
/// </summary>
public interface IOpensPages
{
    /// <summary>Asks the shell to open this page as its own screen.</summary>
    event EventHandler<string> OpenPage;
}
