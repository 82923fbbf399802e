/*
 * Creates the splash, login, shell and gym-picker view-models from dependencies held since
 * construction, passing the caller's navigator into each screen that needs one. Only the gym
 * picker has its load started here. The shell receives the page factory, so the pages it shows
 * come from there.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Settings;

namespace ElmeRo.Core.ViewModels;

/// <summary>Builds the screen view-models with their dependencies wired. Concrete behind
/// <see cref="IScreenFactory"/>, built in the composition root, and given to whoever starts the
/// app.</summary>
public sealed class ScreenFactory : IScreenFactory
{
    private IAuthService _auth;
    private ISessionContext _session;
    private ILocalizer _loc;
    private ISettingsStore _settings;
    private IThemeService _theme;
    private FeatureFlags _flags;
    private IPageFactory _pages;
    private IGymDirectory? _gyms;
    public ScreenFactory(IAuthService auth, ISessionContext session, ILocalizer loc, ISettingsStore settings,
        IThemeService theme, FeatureFlags flags, IPageFactory pages, IGymDirectory? gyms = null)
    {
        _auth = auth;
        _session = session;
        _loc = loc;
        _settings = settings;
        _theme = theme;
        _flags = flags;
        _pages = pages;
        _gyms = gyms;
    }

    public SplashViewModel CreateSplash() => new(_loc);

    public LoginViewModel CreateLogin(INavigator navigator, string? noticeKey)
        => new(_auth, _loc, navigator, _settings, noticeKey);

    public ShellViewModel CreateShell(INavigator navigator, bool offline)
        => new(_session, _auth, _loc, _settings, _theme, _flags, _pages, navigator, offline);

    public GymPickerViewModel CreateGymPicker(INavigator navigator)
    {
        // Without an injected directory, NoGyms is used, so the picker still builds and its load
        // finds an empty list.
        var page = new GymPickerViewModel(_gyms ?? new NoGyms(), _auth, _loc, navigator);
        page.LoadAsync();
        return page;
    }

    /// <summary>The picker with no directory behind it.</summary>
    private sealed class NoGyms : IGymDirectory
    {
        /// <summary>
        /// Ignores the search text and the token and completes at once with an empty list.
        /// </summary>
        public Task<IReadOnlyList<Gym>> SearchAsync(string? search, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<Gym>>(Array.Empty<Gym>());
    }
}
