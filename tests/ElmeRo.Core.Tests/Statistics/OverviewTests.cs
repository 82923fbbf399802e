/*
 * Tests load the dashboard page for the signed-in demo and check its tiles, charts, card rows,
 * expiring list and title, then follow its open requests to page keys.
 */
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
        // The debtors tile counts 37 debtors.
        Assert.Equal(37m, page.Kpis.Single(k => k.Key == "debtors").Value);
        Assert.All(page.Kpis, k => Assert.False(k.IsLoading));
        Assert.True(page.SubscriptionsChart.HasData);
        Assert.Equal(4, page.CardRows.Count);
        // The expiring list shows 5 rows out of a total of 12.
        Assert.Equal((5, 12), (page.Expiring.Rows.Count, page.Expiring.Total));
        Assert.Equal(demo.Loc.Format("Overview_Title", "حسن علي"), page.Title);

        // The record-payment quick action opens "handPays", and the debtors tile opens "debts".
        page.OpenCommand.Execute(page.QuickActions.Single(a => a.Key == "recordPayment"));
        Assert.Equal("handPays", opened);
        page.OpenCommand.Execute(page.Kpis.Single(k => k.Key == "debtors"));
        Assert.Equal("debts", opened);
    }
}
