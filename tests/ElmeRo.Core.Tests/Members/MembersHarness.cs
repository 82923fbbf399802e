using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;
using ElmeRo.Core.ViewModels;
using ElmeRo.Core.ViewModels.Members;
using ElmeRo.Core.Tests.Support;

namespace ElmeRo.Core.Tests.Members;

/// <summary>
/// The member pages joined the way App.ConfigureServices (demo mode) registers their services and
/// PageFactory builds the "players", "staff" and "trashedUsers" pages, RefreshMeAsync included.
/// </summary>
internal sealed class MembersHarness
{
    /// <summary>The demo data's "today": player 1 has 30 days left, player 2 ends today.</summary>
    public static readonly DateTimeOffset Now = new(2026, 11, 15, 9, 0, 0, TimeSpan.Zero);

    public MembersHarness(ApiFlavor flavor = ApiFlavor.Legacy, Session? session = null, bool answer = true, IFilePicker? files = null)
    {
        Flags = new FeatureFlags(flavor);
        Session.Set(session ?? DemoElmeRoApi.DemoSession);
        Dialogs = new AutoDialogService(answer);
        Members = new MembersServices(new DemoMembersApi(Flags), new AccessService(new DemoTransport(), Session, Flags),
            Dialogs, files ?? new NoFilePicker());
    }

    public FeatureFlags Flags { get; }
    public SessionContext Session { get; } = new();
    public ILocalizer Loc { get; } = new Localizer(Localizer.English);
    public TimeProvider Clock { get; } = new FixedClock(Now);
    public DemoElmeRoApi Api { get; } = new();
    public AutoDialogService Dialogs { get; }
    public MembersServices Members { get; }

    /// <summary>A signed-in account whose role is named <paramref name="rule"/> (dev, admin, captain, player).</summary>
    public static Session As(string rule) => new("token-" + rule, new User { Id = 99, Name = rule, Rule = new Rule { Name = rule } });

    public async Task<PlayersViewModel> PlayersAsync()
    {
        var page = new PlayersViewModel(Members.Api, Members.Access, Session, Loc, Members.Dialogs, Clock);
        await page.LoadAsync();
        return page;
    }

    public async Task<StaffViewModel> StaffAsync()
    {
        var page = new StaffViewModel(Members.Api, Members.Access, Session, Loc, Members.Dialogs, Members.Files, RefreshMeAsync);
        await page.LoadAsync();
        return page;
    }

    public async Task<TrashedUsersViewModel> TrashedAsync()
    {
        var page = new TrashedUsersViewModel(Members.Api, Session, Loc, Members.Dialogs);
        await page.LoadAsync();
        return page;
    }

    /// <summary>As PageFactory.RefreshMeAsync: the session's user is re-read from /me.</summary>
    private async Task RefreshMeAsync()
    {
        var session = Session.Current;
        if (session is null)
            return;
        var me = await Api.GetMeAsync();
        Session.Set(session.WithUser(me));
    }
}

/// <summary>The desktop's file dialog, answered with one picked photo.</summary>
internal sealed class OnePhoto : IFilePicker
{
    public ImageFile? PickImage(string title) => new("me.png", [1, 2, 3], "image/png");
}
