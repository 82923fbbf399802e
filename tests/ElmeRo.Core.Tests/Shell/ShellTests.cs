/*
 * Checks the signed-in shell: the navigation rail and its sections per role and API flavor, menu
 * search, the sidebar, theme and language toggles, logout, gym picking for accounts with no gym,
 * and the coming-soon fallback. SignedIn builds a DemoApp whose IElmeRoApi is a ScriptedApi
 * returning a staff user with the given rule. It then signs in and returns both the app and the
 * shell. DemoApp's replace hook registers services over the demo defaults, which is how each test
 * swaps in its own API or page factory.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.Settings;
using ElmeRo.Core.Tests.Support;
using ElmeRo.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ElmeRo.Core.Tests.Shell;

public class ShellTests
{
    private static async Task<(DemoApp App, ShellViewModel Shell)> SignedIn(ApiFlavor flavor, string rule)
    {
        // The user's role comes from the rule string passed in.
        var api = new ScriptedApi { User = ScriptedApi.Staff(rule) };
        var app = new DemoApp(flavor, replace: s => s.AddSingleton<IElmeRoApi>(api));
        return (app, await app.SignInAsync());
    }

    /// <summary>
    /// Collects the keys of every rail item, visible or not, so a menu search does not change what
    /// this helper returns.
    /// </summary>
    private static string[] Rail(ShellViewModel shell) => shell.AllItems.Select(i => i.Key).ToArray();

    [Fact]
    public async Task The_rail_follows_the_role_and_the_flavor()
    {
        var (_, adminV2) = await SignedIn(ApiFlavor.V2, "admin");
        var (_, captainLegacy) = await SignedIn(ApiFlavor.Legacy, "captain");

        Assert.Equal(["main", "members", "finance", "training", "content", "gym", "security"], adminV2.Sections.Select(s => s.Key));
        Assert.Contains("music", Rail(adminV2));
        Assert.Contains("sessions", Rail(adminV2));
        Assert.DoesNotContain("staff", Rail(captainLegacy));
        Assert.DoesNotContain("invoices", Rail(captainLegacy));
        Assert.DoesNotContain("security", captainLegacy.Sections.Select(s => s.Key));
        // After sign-in the overview entry is selected and its page is shown.
        Assert.Equal("overview", adminV2.SelectedItem?.Key);
        Assert.IsType<OverviewViewModel>(adminV2.CurrentPage);
        Assert.Equal("Admin", adminV2.RoleLabel);
        // The role label and initials come from the scripted user.
        Assert.Equal("SK", adminV2.Initials);
    }

    [Fact]
    public void An_entry_is_allowed_by_the_role_set_of_the_flavor()
    {
        var ads = NavCatalog.AllItems.Single(i => i.Key == "advertisements");

        // The same entry is allowed for a captain on legacy but not on V2, so each flavor keeps
        // its own role set.
        Assert.True(NavCatalog.Allows(ads, Role.Captain, isV2: false));
        Assert.False(NavCatalog.Allows(ads, Role.Captain, isV2: true));
    }

    [Theory]
    [InlineData(ApiFlavor.V2)]
    [InlineData(ApiFlavor.Legacy)]
    public async Task Every_nav_key_an_admin_sees_opens_its_page(ApiFlavor flavor)
    {
        var (_, shell) = await SignedIn(flavor, "admin");

        // The profile item joins the rail items, and every one of them must open a real page
        // rather than the coming-soon page.
        foreach (var item in shell.AllItems.Append(shell.ProfileItem!).ToList())
        {
            shell.Navigate(item);
            Assert.Same(item, shell.SelectedItem);
            Assert.NotNull(shell.CurrentPage);
            Assert.IsNotType<ComingSoonViewModel>(shell.CurrentPage);
        }
    }

    [Fact]
    public async Task Menu_search_filters_the_rail_and_enter_opens_the_first_match()
    {
        var (_, shell) = await SignedIn(ApiFlavor.V2, "admin");

        // The search text is trimmed and matched as a fragment: "  invoi " leaves only invoices
        // and its finance section visible.
        shell.MenuSearch = "  invoi ";
        Assert.Equal(["invoices"], shell.AllItems.Where(i => i.IsVisible).Select(i => i.Key));
        Assert.Equal(["finance"], shell.Sections.Where(s => s.IsVisible).Select(s => s.Key));
        shell.OpenFirstMenuMatchCommand.Execute(null);
        Assert.Equal("invoices", shell.SelectedItem?.Key);
        // Opening the first match also clears the search.
        Assert.Equal("", shell.MenuSearch);

        shell.MenuSearch = "zzz";
        Assert.True(shell.MenuSearchIsEmpty);
    }

    [Fact]
    public async Task Sidebar_theme_and_language_switches_apply_and_are_saved()
    {
        var (app, shell) = await SignedIn(ApiFlavor.V2, "admin");
        // The save count is read after sign-in, so only the three toggles below are counted.
        var saves = app.Settings.SaveCount;
        var players = shell.AllItems.Single(i => i.Key == "players");
        Assert.Equal("Players", players.Label);

        shell.ToggleSidebarCommand.Execute(null);
        shell.ToggleThemeCommand.Execute(null);
        shell.ToggleLanguageCommand.Execute(null);

        Assert.True(app.Settings.Current.SidebarCollapsed);
        Assert.Equal(ThemeMode.Dark, app.Settings.Current.Theme);
        Assert.True(app.Theme.IsDark);
        Assert.Equal("ar", app.Settings.Current.Language);
        Assert.True(shell.Loc.IsRightToLeft);
        // Switching to Arabic relabels existing items in place and turns on right-to-left.
        Assert.Equal("اللاعبون", players.Label);
        // Each toggle saves the settings once.
        Assert.Equal(saves + 3, app.Settings.SaveCount);
    }

    [Fact]
    public async Task Logout_returns_to_login_and_an_offline_shell_shows_its_badge()
    {
        var (app, shell) = await SignedIn(ApiFlavor.V2, "admin");
        Assert.False(shell.IsOffline);

        await shell.LogoutCommand.ExecuteAsync(null);

        Assert.IsType<LoginViewModel>(app.Main.CurrentScreen);
        // After logout the demo session is set again so that the shell can be shown in offline
        // mode.
        app.Session.Set(DemoElmeRoApi.DemoSession);
        app.Main.ShowShell(offline: true);
        Assert.True(Assert.IsType<ShellViewModel>(app.Main.CurrentScreen).IsOffline);
    }

    [Fact]
    public async Task A_platform_account_picks_a_gym_before_the_shell_and_can_switch_it()
    {
        // A dev user with no gym id must pick a gym after signing in.
        var app = new DemoApp(ApiFlavor.V2, replace: s => s.AddSingleton<IElmeRoApi>(new ScriptedApi { User = ScriptedApi.Staff("dev", gymId: null) }));
        await app.Main.StartAsync();
        var login = (LoginViewModel)app.Main.CurrentScreen!;
        login.Phone = "07711111111";
        login.Password = "secret1";
        await login.SignInCommand.ExecuteAsync(null);

        var picker = Assert.IsType<GymPickerViewModel>(app.Main.CurrentScreen);
        await picker.LoadAsync();
        Assert.Equal(4, picker.Gyms.Count);
        // With a 10 ms debounce the search is not applied at once, and the 300 ms wait lets it
        // run.
        picker.DebounceMs = 10;
        picker.Search = "iron";
        Assert.Equal(4, picker.Gyms.Count);                 // debounced: nothing yet
        await Task.Delay(300);
        Assert.Equal(["Iron House Gym"], picker.Gyms.Select(g => g.Name));
        // Enter stays disabled until a gym is selected.
        Assert.False(picker.EnterCommand.CanExecute(null));

        // A zero debounce applies each search immediately.
        picker.DebounceMs = 0;
        picker.Search = "no such gym";
        Assert.True(picker.IsEmpty);

        picker.Search = "iron";
        picker.Selected = picker.Gyms[0];
        picker.EnterCommand.Execute(null);
        var shell = Assert.IsType<ShellViewModel>(app.Main.CurrentScreen);
        Assert.Equal("Iron House Gym", shell.GymName);
        Assert.True(shell.CanSwitchGym);

        shell.SwitchGymCommand.Execute(null);
        Assert.IsType<GymPickerViewModel>(app.Main.CurrentScreen);
        // Switching gym clears the picked gym from the session and returns to the picker.
        Assert.Null(app.Session.Current?.PickedGym);
    }

    [Fact]
    public async Task A_page_without_its_services_is_the_coming_soon_page_that_links_to_the_web()
    {
        // A PageFactory given only these services falls back to the coming-soon page for players.
        var app = new DemoApp(replace: s => s.AddSingleton<IPageFactory>(sp => new PageFactory(
            sp.GetRequiredService<IElmeRoApi>(), sp.GetRequiredService<Auth.ISessionContext>(),
            sp.GetRequiredService<Localization.ILocalizer>(), sp.GetRequiredService<Platform.IExternalLauncher>(),
            TimeProvider.System)));
        var shell = await app.SignInAsync();

        shell.NavigateTo("players");

        var soon = Assert.IsType<ComingSoonViewModel>(shell.CurrentPage);
        Assert.Equal("Players", soon.Title);
        soon.OpenWebCommand.Execute(null);
        Assert.Equal([soon.WebUrl], app.Launcher.Opened);
        // The web link ends with the language and the page key.
        Assert.EndsWith("/en/players", soon.WebUrl);
    }
}
