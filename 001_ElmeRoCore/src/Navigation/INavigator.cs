namespace ElmeRo.Core.Navigation;

/// <summary>
/// Changes the app's root screen. Platform front-ends talk to this.
/// </summary>
public interface INavigator
{
    /// <summary>Replaces the root with the login screen.</summary>
    /// <param name="notice">An optional message key to show on the login screen.</param>
    void ShowLogin(string? notice = null);

    /// <summary>Replaces the root with the shell; <paramref name="offline"/> seeds the badge.</summary>
    void ShowShell(bool offline = false);
}
