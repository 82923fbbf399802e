namespace ElmeRo.Core.ViewModels;

using ElmeRo.Core.Navigation;

/// <summary>
/// Builds the ViewModel behind a navigation item.
/// </summary>
public interface IPageFactory
{
    /// <summary>The ViewModel for <paramref name="item"/>.</summary>
    object Create(NavItem item);
}
