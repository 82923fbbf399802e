using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels;

/// <summary>Navigation frame: screens come from the <see cref="IScreenFactory"/> seam; startup
/// restores the session or falls back to login.</summary>
public sealed partial class MainViewModel : ObservableObject, INavigator
{
    private readonly IAuthService _auth;
    private readonly IScreenFactory _screens;
    private readonly IUiDispatcher _dispatcher;

    [ObservableProperty]
    private object? _currentScreen;

    public MainViewModel(IAuthService auth, ISessionContext session, IScreenFactory screens, ILocalizer loc, IUiDispatcher dispatcher)
    {
        _auth = auth;
        _screens = screens;
        _dispatcher = dispatcher;
        Loc = loc;

        session.Expired += (_, _) =>
            // Token refresh from a background thread → always onto the UI thread.
            _dispatcher.Post(() => ShowLogin("Login_SessionExpired"));
    }

    public ILocalizer Loc { get; }

    public async Task StartAsync(CancellationToken ct = default)
    {
        CurrentScreen = _screens.CreateSplash();

        // Restore must not crash the app: failure → login.
        RestoreOutcome outcome;
        // Any failure, including cancellation of ct, is treated as no session and leads to plain
        // sign-in.
        try { outcome = await _auth.RestoreAsync(ct); }
        catch (Exception) { outcome = RestoreOutcome.None; }

        switch (outcome)
        {
            case RestoreOutcome.Restored:
                ShowShell();
                break;
            case RestoreOutcome.RestoredOffline:
                ShowShell(offline: true);
                break;
            case RestoreOutcome.Expired:
                ShowLogin("Login_SessionExpired");
                break;
            case RestoreOutcome.None:
            default:
                ShowLogin();
                break;
        }
    }

    public void ShowLogin(string? notice = null)
    {
        // Repeated Expired events (several 401s) must not reset the screen — would wipe the typed phone/password.
        if (CurrentScreen is LoginViewModel) return;
        CurrentScreen = _screens.CreateLogin(this, notice);
    }

    /// <summary>
    /// A signed-in user without a chosen gym goes to the picker first; offline is not passed there.
    /// </summary>
    public void ShowShell(bool offline = false) =>
        CurrentScreen = _auth.NeedsGym
            ? _screens.CreateGymPicker(this)
            : _screens.CreateShell(this, offline);

    /// <summary>Disposes of the previous screen so its handlers do not keep it alive.</summary>
    partial void OnCurrentScreenChanged(object? oldValue, object? newValue)
    {
        // Guards against disposing a screen that is being set again as current.
        if (oldValue != newValue)
            (oldValue as IDisposable)?.Dispose();
    }
}
