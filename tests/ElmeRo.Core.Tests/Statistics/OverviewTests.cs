using ElmeRo.Core.Api;
using ElmeRo.Core.Statistics;
using ElmeRo.Core.ViewModels;

namespace ElmeRo.Core.Tests.Statistics;

public class OverviewTests
{
    [Fact]
    public async Task The_dashboard_fills_its_tiles_charts_and_expiring_list_and_opens_pages()
    {
        var demo = await DemoPages.SignedInAsync();
        var page = new OverviewViewModel(demo.Stats, demo.Session, demo.Loc, demo.Clock, demo.Prompts);
        string? opened = null;
        page.OpenPage += (_, key) => opened = key;

        await page.LoadAsync();

        // The session sees finance, so the money tiles sit between subscriptions and debtors.
        Assert.Equal(["players", "active", "expiring", "subscriptions", "revenue", "net", "debts", "debtors"],
            page.Kpis.Select(k => k.Key));
        var sold = page.Kpis.Single(k => k.Key == "subscriptions");
        Assert.Equal(178m, sold.Value);            // 41 new + 137 renewals
        Assert.Equal(7.2m, sold.Delta);            // against 44 + 122
        Assert.Equal(37m, page.Kpis.Single(k => k.Key == "debtors").Value);
        Assert.All(page.Kpis, k => Assert.False(k.IsLoading));
        Assert.True(page.SubscriptionsChart.HasData);
        Assert.Equal(4, page.CardRows.Count);
        Assert.Equal((5, 12), (page.Expiring.Rows.Count, page.Expiring.Total));
        Assert.Equal(demo.Loc.Format("Overview_Title", "حسن علي"), page.Title);

        page.OpenCommand.Execute(page.QuickActions.Single(a => a.Key == "recordPayment"));
        Assert.Equal("handPays", opened);
        page.OpenCommand.Execute(page.Kpis.Single(k => k.Key == "debtors"));
        Assert.Equal("debts", opened);
    }

    [Fact]
    public async Task Without_a_transport_the_fallback_statistics_report_unreachable_and_nothing_else()
    {
        // PageFactory's fallback when no statistics service is registered: the demo API is no
        // transport, so the service gets UnavailableTransport.
        var demo = await DemoPages.SignedInAsync(v2: false);
        IElmeRoApi api = demo.Api;
        var stats = new StatisticsService(api, api as IApiTransport ?? new UnavailableTransport(),
            demo.Session, demo.Flags, demo.Clock);
        var page = new OverviewViewModel(stats, demo.Session, demo.Loc, demo.Clock, demo.Prompts);

        await page.LoadAsync();

        Assert.Equal(demo.Loc["Stats_LoadError"] + ". " + demo.Loc["Error_Unreachable"], page.Error);
        Assert.True(page.Expiring.State.ShowError);
        Assert.False(stats.SupportsPdf);
        var ex = await Assert.ThrowsAsync<ApiException>(() => stats.GetExpiringAsync(7, 1, 10));
        Assert.Equal((ApiErrorKind.Unreachable, null, null), (ex.Kind, ex.Status, ex.ServerMessage));
    }
}
