/*
 * Builds the signed-in demo composition that page tests share: clock, English localizer, feature
 * flags, session, demo API, statistics, prompts, file saver and page services. SignedInAsync makes
 * the instance and signs in before returning it, so pages built from it see a current session.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.Tests.Statistics;

/// <summary>Demo mode as App.ConfigureServices composes it, signed in; tests build pages as PageFactory.Create does.</summary>
public sealed class DemoPages
{
    public TimeProvider Clock { get; } = TimeProvider.System;
    public ILocalizer Loc { get; } = new Localizer(Localizer.English);
    public FeatureFlags Flags { get; }
    public SessionContext Session { get; } = new();
    public DemoElmeRoApi Api { get; } = new();
    public DemoStatisticsService Stats { get; }
    public AutoPrompts Prompts { get; } = new(answer: true);
    public MemoryFileSaver Files { get; } = new();
    public PageServices Services { get; }

    private DemoPages(bool v2)
    {
        Flags = new FeatureFlags(v2 ? ApiFlavor.V2 : ApiFlavor.Legacy);
        Stats = new DemoStatisticsService(Clock);
        var platform = new DemoPlatform();
        // The demo platform fills all three platform slots of the page services, and page work
        // runs on the inline dispatcher.
        Services = new PageServices(new DemoSecurityApi(), Flags, platform, platform, platform, new InlineDispatcher());
    }

    public static async Task<DemoPages> SignedInAsync(bool v2 = true)
    {
        var demo = new DemoPages(v2);
        // Signs in through AuthService with a store that keeps nothing.
        await new AuthService(demo.Api, demo.Session, new NullSessionStore(), flags: demo.Flags).LoginAsync("07700000000", "secret1");
        return demo;
    }
}
