using System.Globalization;
using System.Reflection;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;
using ElmeRo.Core.ViewModels.Billing;

namespace ElmeRo.Core.Tests.Billing;

/// <summary>
/// The core as App.ConfigureServices joins it in demo mode for the billing pages: the demo API
/// as IBillingApi (seen through <see cref="BillingSpy"/>), a signed-in SessionContext, the
/// Localizer, the flags and the recording document service. The pages are built and loaded
/// the way PageFactory builds them.
/// </summary>
internal sealed class BillingWorld
{
    public DemoElmeRoApi Demo { get; } = new();
    public SessionContext Session { get; } = new();
    public ILocalizer Loc { get; } = new Localizer(Localizer.English);
    public RecordingDocumentService Docs { get; } = new();
    public BillingSpy Spy { get; }
    public FeatureFlags Flags { get; }
    public TimeProvider Clock => TimeProvider.System;
    public static string Today => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private BillingWorld(ApiFlavor flavor)
    {
        Flags = new FeatureFlags(flavor);
        Spy = BillingSpy.Around(Demo);
    }

    /// <summary>Signed in through AuthService as the demo admin, or set to another role.</summary>
    public static async Task<BillingWorld> SignedIn(ApiFlavor flavor, string? rule = null)
    {
        var world = new BillingWorld(flavor);
        await new AuthService(world.Demo, world.Session, new NullSessionStore()).LoginAsync("07700000000", "secret1");
        if (rule is not null)
        {
            var user = DemoElmeRoApi.DemoUser.Copy();
            user.Rule = new Rule { Name = rule };
            world.Session.Set(new Session("demo-token", user));
        }
        return world;
    }

    public IBillingApi Api => (IBillingApi)Spy;

    public async Task<SubscriptionsViewModel> Subscriptions()
    {
        var page = new SubscriptionsViewModel(Api, Session, Loc, Flags, Clock, Docs);
        await page.LoadAsync();
        return page;
    }

    public async Task<InvoicesViewModel> Invoices()
    {
        var page = new InvoicesViewModel(Api, Session, Loc, Flags, Clock, Docs);
        await page.LoadAsync();
        return page;
    }

    public async Task<MyPlanViewModel> MyPlan()
    {
        var page = new MyPlanViewModel(Api, Session, Loc, Flags, Clock, Docs);
        await page.LoadAsync();
        return page;
    }
}

/// <summary>Hands every call on to the demo API and keeps its name and arguments; a name put in
/// <see cref="Fail"/> throws that error instead, as the client does on a refused request.</summary>
public class BillingSpy : DispatchProxy
{
    private IBillingApi _inner = null!;

    public List<(string Name, object?[] Args)> Calls { get; } = [];
    public Dictionary<string, Exception> Fail { get; } = [];

    public static BillingSpy Around(IBillingApi inner)
    {
        var spy = (BillingSpy)(object)Create<IBillingApi, BillingSpy>();
        spy._inner = inner;
        return spy;
    }

    /// <summary>The arguments of the last call of <paramref name="name"/>.</summary>
    public object?[] Last(string name) => Calls.Last(c => c.Name == name).Args;

    public int Count(string name) => Calls.Count(c => c.Name == name);

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        Calls.Add((method!.Name, args ?? []));
        if (Fail.TryGetValue(method.Name, out var error)) throw error;
        return method.Invoke(_inner, args);
    }
}
