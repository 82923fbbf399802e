/*
 * Tests start the demo app's main view model and follow its screens from the splash through login
 * to the shell. With swaps in ScriptedApi, and optionally a session store, in place of the
 * registered services, so each test picks who signs in, which call fails and whether a session was
 * saved. They cover startup with and without a saved session, sign-in errors, refused accounts and
 * expiry.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Tests.Support;
using ElmeRo.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ElmeRo.Core.Tests.Shell;

public class StartAndSignInTests
{
    /// <summary>
    /// Starts out holding the demo session, so startup finds a saved session to restore.
    /// </summary>
    private sealed class SavedStore : ISessionStore
    {
        public Session? Saved { get; set; } = DemoElmeRoApi.DemoSession;
        public Session? Load() => Saved;
        public void Save(Session session) => Saved = session;
        public void Clear() => Saved = null;
    }

    private static DemoApp With(ScriptedApi api, ISessionStore? store = null) => new(replace: s =>
    {
        s.AddSingleton<IElmeRoApi>(api);
        if (store is not null) s.AddSingleton(store);
    });

    [Fact]
    public async Task Demo_mode_starts_at_the_splash_then_the_login_screen()
    {
        var app = new DemoApp();
        var shown = new List<string>();
        // Records the current screen's type on every property change of the main view model.
        app.Main.PropertyChanged += (_, e) => shown.Add(app.Main.CurrentScreen!.GetType().Name);

        await app.Main.StartAsync();

        Assert.Equal(["SplashViewModel", "LoginViewModel"], shown);
        Assert.Null(((LoginViewModel)app.Main.CurrentScreen!).Notice);
    }

    [Fact]
    public async Task A_saved_session_restores_into_the_shell_online_offline_or_back_to_login()
    {
        var online = With(new ScriptedApi(), new SavedStore());
        await online.Main.StartAsync();
        // /me succeeds, so the shell opens online.
        Assert.False(Assert.IsType<ShellViewModel>(online.Main.CurrentScreen).IsOffline);

        var offline = With(new ScriptedApi { MeFails = new ApiException(ApiErrorKind.Offline) }, new SavedStore());
        await offline.Main.StartAsync();
        // An offline /me still opens the shell, marked offline.
        Assert.True(Assert.IsType<ShellViewModel>(offline.Main.CurrentScreen).IsOffline);

        var store = new SavedStore();
        var expired = With(new ScriptedApi { MeFails = new ApiException(ApiErrorKind.Unauthorized, 401) }, store);
        await expired.Main.StartAsync();
        // A 401 from /me returns to login with the expiry notice and clears the saved session.
        Assert.Equal("Your session has expired. Please sign in again.", Assert.IsType<LoginViewModel>(expired.Main.CurrentScreen).Notice);
        Assert.Null(store.Saved);
    }

    [Fact]
    public async Task Sign_in_shows_field_errors_then_the_failure_banner_then_opens_the_shell()
    {
        var api = new ScriptedApi { LoginFails = new ApiException(ApiErrorKind.Unauthorized, 401, "Wrong phone or password") };
        var app = With(api);
        await app.Main.StartAsync();
        var login = Assert.IsType<LoginViewModel>(app.Main.CurrentScreen);

        // The phone is still empty and the password short, so both fields get errors and no
        // failure banner is shown.
        login.Password = "123";
        await login.SignInCommand.ExecuteAsync(null);
        Assert.NotNull(login.PhoneError);
        Assert.NotNull(login.PasswordError);
        Assert.False(login.HasError);

        login.Phone = "07700000000";
        login.Password = "secret1";
        // Typing a phone clears its error before the next attempt.
        Assert.Null(login.PhoneError);
        await login.SignInCommand.ExecuteAsync(null);
        // The scripted 401 shows the banner and keeps the same login screen.
        Assert.True(login.HasError);
        Assert.Same(login, app.Main.CurrentScreen);

        api.LoginFails = null;
        await login.SignInCommand.ExecuteAsync(null);
        Assert.IsType<ShellViewModel>(app.Main.CurrentScreen);
        // After a successful sign-in the password field is cleared.
        Assert.Equal("", login.Password);
    }

    [Fact]
    public async Task An_account_without_gym_access_is_refused_without_a_session()
    {
        var app = With(new ScriptedApi { User = ScriptedApi.Staff("player") });
        await app.Main.StartAsync();
        var login = (LoginViewModel)app.Main.CurrentScreen!;
        login.Phone = "07700000000";
        login.Password = "secret1";

        await login.SignInCommand.ExecuteAsync(null);

        // A player account gets the banner and no session is set.
        Assert.True(login.HasError);
        Assert.Null(app.Session.Current);
    }

    [Fact]
    public async Task Session_expiry_returns_to_login_and_a_later_expiry_keeps_what_was_typed()
    {
        var app = new DemoApp();
        await app.SignInAsync();

        // Expiry returns to login with a notice.
        app.Session.NotifyExpired();
        var login = Assert.IsType<LoginViewModel>(app.Main.CurrentScreen);
        Assert.True(login.HasNotice);
        login.Phone = "0770";

        app.Session.Set(DemoElmeRoApi.DemoSession);
        app.Session.NotifyExpired();

        // A second expiry while login is shown keeps the same screen, so what was typed survives.
        Assert.Same(login, app.Main.CurrentScreen);
        Assert.Equal("0770", login.Phone);
    }
}
