/*
 * Drives StatisticsService against a stubbed HTTP server in both API flavors, checking the figures
 * it derives, the queries it sends, and the requests made by renewals and exports. Service puts
 * one ElmeRoApi, over the stub's client and a signed-in session, into every API slot, along with a
 * clock fixed at 09:00 UTC. The legacy test counts figures from paged lists and checks that
 * repeated questions reuse fetched data until a renewal raises Changed. The V2 test reads the
 * server's statistics endpoints and checks the calls by their index in order.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Statistics;
using ElmeRo.Core.Tests.Support;

namespace ElmeRo.Core.Tests.Statistics;

/// <summary>StatisticsService over ElmeRoApi, as App composes it outside demo mode.</summary>
public class StatisticsServiceTests
{
    /// <summary>Local time is UTC and today is 2026-03-15.</summary>
    private static StatisticsService Service(StubHandler stub, ApiFlavor flavor)
    {
        var session = new SessionContext();
        session.Set(new Session("tok-1", new User { Id = 1, Name = "Admin", Rule = new Rule { Name = "admin" } }));
        var api = new ElmeRoApi(stub.Client(), session, new Network());
        // The same ElmeRoApi instance fills three of the service's constructor slots, and the
        // clock makes today the 15th, the last day of the March range.
        return new StatisticsService(api, api, session, new FeatureFlags(flavor), new FixedClock(new(2026, 3, 15, 9, 0, 0, TimeSpan.Zero)), api);
    }

    /// <summary>
    /// Fifteen daily buckets, the 1st to the 15th inclusive, with no previous-period comparison.
    /// </summary>
    private static readonly StatsParams March = new(new DateRange(new(2026, 3, 1), new(2026, 3, 15)), Granularity.Day, false);

    /// <summary>
    /// The $$ raw string keeps single braces literal for the JSON and interpolates with double
    /// braces; current_page and last_page are both 1, so each list is presented as complete in one
    /// page.
    /// </summary>
    private static string Page(string rows, int total = 0) => $$"""{"data":[{{rows}}],"current_page":1,"last_page":1,"total":{{total}}}""";

    [Fact]
    public async Task Legacy_figures_are_counted_from_the_lists_once_and_a_renewal_posts_and_refetches()
    {
        const string subs = """
            {"id":1,"player_id":1,"card_id":1,"start_date":"2026-03-05","expair_date":"2026-04-04","card":{"id":1,"price":"35000","days":"30"},"player":{"id":1,"created_at":"2026-03-02 10:00:00"}},
            {"id":2,"player_id":2,"start_date":"2026-02-10","expair_date":"2026-03-12","player":{"id":2,"created_at":"2026-01-01"}},
            {"id":3,"player_id":2,"start_date":"2026-03-12","expair_date":"2026-04-11","player":{"id":2,"created_at":"2026-01-01"}},
            {"id":4,"player_id":3,"card_id":2,"start_date":"2026-02-17","expair_date":"2026-03-18","player":{"id":3,"created_at":"2026-02-17"}}
            """;
        // Count queries (take=1) get an empty page whose total depends on the filter: 2 with
        // player_not_expaired, 1 with player_expaired, else 5. Other player queries get three
        // players, two of them created inside the range.
        var stub = new StubHandler()
            .On(HttpMethod.Get, "player/info", c => (HttpStatusCode.OK, c.Query("take") == "1"
                ? Page("", c.Query("player_not_expaired") == "1" ? 2 : c.Query("player_expaired") == "1" ? 1 : 5)
                : Page("""{"id":1,"created_at":"2026-03-02 10:00:00"},{"id":5,"created_at":"2026-03-10"},{"id":4,"created_at":"2026-02-20"}""")))
            .On(HttpMethod.Get, "my/subscriptions", Page(subs))
            .On(HttpMethod.Get, "my/sales", Page("""{"id":1,"price":"1000","created_at":"2026-03-03 12:00:00"}"""))
            .On(HttpMethod.Get, "my/purchases", Page("""{"id":1,"price":400,"created_at":"2026-03-04"}"""))
            .On(HttpMethod.Get, "my/gym/course", Page("""{"id":1,"price":200,"created_at":"2026-03-04"},{"id":2,"price":900,"created_at":"2026-01-04"}"""))
            .On(HttpMethod.Get, "total/my/purchases", """{"purchase":[{"total":400,"count":1}],"sales":[{"total":1000,"count":1}],"course":[{"total":200,"count":1}],"subscription":35000}""")
            .On(HttpMethod.Get, "my/debts", Page("""{"id":1,"price":500,"player_id":2,"created_at":"2026-03-01"}"""))
            .On(HttpMethod.Post, "add/by/last/subscription", "{}");
        var stats = Service(stub, ApiFlavor.Legacy);

        var overview = await stats.GetOverviewAsync(March);
        var series = await stats.GetRevenueSeriesAsync(March);

        // Total, Active and Expired match the three page totals. New is 2 because players 1 and 5
        // were created in March and player 4 in February. Expiring7d is 1 because only
        // subscription 4 ends within a week of the 15th, on the 18th.
        Assert.Equal((5, 2, 1, 2, 2, 1), (overview.Players.Total, overview.Players.Active, overview.Players.Expired,
            overview.Players.NeverSubscribed, overview.Players.New, overview.Players.Expiring7d));
        // Subscription 1 is player 1's first and so counts as new. Subscription 3 follows player
        // 2's earlier subscription 2 and counts as a renewal. Subscription 4 began in February.
        Assert.Equal((1, 1, true), (overview.Subscriptions.New, overview.Subscriptions.Renewals, overview.Estimated));
        // Net 35800 = 35000 subscriptions + 1000 sales + 200 courses − 400 purchases; the January
        // course of 900 falls outside the range.
        Assert.Equal((35800m, 500m), (overview.Revenue.Net, overview.Revenue.DebtsOutstanding));
        // Fifteen points, one per day; index 4 is the 5th, when subscription 1 with its 35000 card
        // started.
        Assert.Equal((15, 35000m, 200m), (series.Count, series[4].Subscriptions, series.Sum(p => p.Courses)));
        // Taking the call count before GetByCardAsync shows that it answers from the lists already
        // fetched for the overview.
        var sent = stub.Calls.Count;
        await stats.GetByCardAsync(March);
        Assert.Equal(sent, stub.Calls.Count);                  // one question, one request
        // The March subscriptions list is found by its expiry filter, which starts at the range's
        // month and ends at the month checked below.
        var list = stub.Calls.First(c => c.Path == "my/subscriptions" && c.Query("filter[expair_date]")!.StartsWith("2026-03"));
        Assert.Equal(("card,player", "1000"), (list.Query("include"), list.Query("take")));
        // FromDate carries the range start as a midnight timestamp.
        Assert.Equal("2026-03-01 00:00:00", stub.Calls.First(c => c.Path == "my/sales").Query("FromDate"));
        Assert.EndsWith(",2027-04", list.Query("filter[expair_date]"));

        // Of the four subscriptions only number 4 (player 3 on card 2) expires within seven days,
        // so Single succeeds.
        var expiring = await stats.GetExpiringAsync(7, 1, 10);
        var changed = 0;
        // The handler is attached after GetExpiringAsync so that only the renewal's notification
        // is counted.
        stats.Changed += (_, _) => changed++;
        await stats.RenewAsync(expiring.Rows.Single());
        // The last recorded call is the POST to add/by/last/subscription; its body names the row's
        // player and card and marks the subscription active.
        using var body = JsonDocument.Parse(stub.Calls.Last().Body!);
        Assert.Equal((3, 2, 1), (body.RootElement.GetProperty("player_id").GetInt32(), body.RootElement.GetProperty("card_id").GetInt32(),
            body.RootElement.GetProperty("is_active").GetInt32()));
        Assert.Equal(1, changed);
        sent = stub.Calls.Count;
        // After Changed, the same overview question sends new requests instead of reusing the
        // earlier lists.
        await stats.GetOverviewAsync(March);
        Assert.True(stub.Calls.Count > sent);
        // The legacy flavor offers no PDF export.
        Assert.False(stats.SupportsPdf);
    }

    [Fact]
    public async Task V2_reads_the_statistics_endpoints_renews_from_the_last_plan_and_downloads_the_pdf()
    {
        // Routes match by path prefix; the players series route answers with an object where a
        // list belongs.
        var stub = new StubHandler()
            .On(HttpMethod.Get, "admin/v1/statistics/overview", """{"data":{"players":{"total":10,"expiring_7d":3},"subscriptions":{"new":2,"renewals":1},"revenue":{"net":"1500.5","collected":null},"previous":{"players":{"new":1},"revenue":{"net":1000}}}}""")
            .On(HttpMethod.Get, "admin/v1/statistics/players/series", """{"data":{"oops":1}}""")
            .On(HttpMethod.Get, "admin/v1/statistics/expiring", """{"data":[{"player":{"id":5,"name":"E"},"card":{"id":3},"expires_at":"2026-03-17","days_left":2,"subscription_id":551}],"meta":{"total":23}}""")
            .On(HttpMethod.Post, "admin/v1/subscriptions/551/renew", "{}")
            .On(HttpMethod.Get, "admin/v1/statistics/export", "%PDF-1.4");
        var stats = Service(stub, ApiFlavor.V2);

        // Compare is switched on for this call only, so the response's previous block is read.
        var overview = await stats.GetOverviewAsync(March with { Compare = true });
        var players = await stats.GetPlayersSeriesAsync(March);
        var expiring = await stats.GetExpiringAsync(7, 0, 10);
        await stats.RenewAsync(expiring.Rows[0]);
        var pdf = await stats.GetPdfAsync(March);

        // Net arrives as the string 1500.5 and is read as a decimal; Previous is non-null because
        // compare was requested.
        Assert.Equal((10, 3, 1500.5m, 1000m), (overview.Players.Total, overview.Players.Expiring7d, overview.Revenue.Net, overview.Previous!.Revenue.Net));
        // Calls are indexed by position (overview, players series, expiring, renew, export), so no
        // other request may come between them.
        var read = stub.Calls[0];
        Assert.Equal(("2026-03-01", "2026-03-15", "day", "previous"), (read.Query("from"), read.Query("to"), read.Query("granularity"), read.Query("compare")));
        // The malformed series body yields an empty list rather than an exception.
        Assert.Empty(players);
        // Total comes from meta.total, not from the row count, and the zero-based page 0 goes out
        // as page=1.
        Assert.Equal((23, true, "1"), (expiring.Total, expiring.Rows[0].CanRenew, stub.Calls[2].Query("page")));
        // The renew POST goes to the row's subscription_id, 551, and asks the server to renew from
        // the last plan.
        Assert.Equal("from_last", JsonDocument.Parse(stub.Calls[3].Body!).RootElement.GetProperty("mode").GetString());
        Assert.True(stats.SupportsPdf && stats.SupportsStaff);
        // The export asks for the overview section as PDF and sets the Accept header to match.
        Assert.Equal(("overview", "pdf", "application/pdf"), (stub.Calls[4].Query("section"), stub.Calls[4].Query("format"),
            stub.Calls[4].Request.Headers.Accept.Single().MediaType));
        // The bytes come back unchanged, even though the stub labels every response as JSON.
        Assert.Equal("%PDF-1.4", Encoding.ASCII.GetString(pdf));
    }
}
