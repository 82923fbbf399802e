using ElmeRo.Core.Auth;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.ViewModels.Finance;
using ElmeRo.Core.Tests.Support;

namespace ElmeRo.Core.Tests.Finance;

/// <summary>
/// The finance part of the core composed as App.ConfigureServices (demo mode) and PageFactory join
/// it: a signed-in <see cref="SessionContext"/>, a <see cref="DemoFinanceApi"/>, the localizer and
/// the clock, each page loaded on opening.
/// </summary>
internal static class FinanceTestKit
{
    /// <summary>A Wednesday; the demo data is dated back from it.</summary>
    public static readonly DateOnly Today = new(2025, 6, 18);

    public static readonly TimeProvider Clock = new FixedClock(new DateTimeOffset(2025, 6, 18, 9, 0, 0, TimeSpan.Zero));

    public static ILocalizer Loc() => new Localizer(Localizer.English);

    public static DemoFinanceApi DemoApi() => new(Today);

    /// <summary>Signs in through <see cref="AuthService"/> as the demo does (an admin).</summary>
    public static async Task<SessionContext> AdminAsync()
    {
        var session = new SessionContext();
        await new AuthService(new DemoElmeRoApi(), session, new NullSessionStore()).LoginAsync("07700000000", "secret1");
        return session;
    }

    public static SessionContext As(string rule)
    {
        var session = new SessionContext();
        session.Set(new Session("t", new User { Id = 1, Name = "x", Rule = new Rule { Name = rule } }));
        return session;
    }

    /// <summary>PageFactory.Loaded: a finance page starts loading as soon as it is built.</summary>
    public static async Task<T> Opened<T>(T page) where T : FinancePageViewModel
    {
        await page.LoadAsync();
        return page;
    }

    public static string Money(decimal value, ILocalizer loc) => Overview.Formatters.Money(value, loc);
}
