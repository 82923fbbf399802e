/*
 * Tests FinanceApi wired over ElmeRoApi and a stub HTTP handler, once per API flavor, to pin down
 * the request each call sends and how each flavor's JSON lands in the shared models. Each test
 * registers canned replies on a StubHandler by method and path, makes one or a few FinanceApi
 * calls, then reads stub.Calls to check the recorded method, path, query keys and body. The legacy
 * and V2 flavors use different routes, query key names and column names, yet they must fill the
 * same Debt, HandPay, ledger row and cash summary fields. The last tests cover failures: a
 * non-JSON body, a summary whose debts request fails, and a rejected write that a form turns into
 * a field error.
 */
using System.Net;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Tests.Support;
using ElmeRo.Core.ViewModels.Finance;

namespace ElmeRo.Core.Tests.Finance;

/// <summary>FinanceApi over ElmeRoApi, as App.cs joins them, against a stub server.</summary>
public class FinanceApiTests
{
    /// <summary>
    /// The end date is given first here, yet the ledger and summary tests expect 2025-06-01 as from
    /// and 2025-06-30 as to, so they rely on the range being put in order before it reaches a
    /// query.
    /// </summary>
    private static readonly DateRange June = new(new DateOnly(2025, 6, 30), new DateOnly(2025, 6, 1));

    /// <summary>
    /// Each call builds a fresh session holding the demo session and a fresh flavor flag, so no
    /// cache or state carries over between APIs; v2 alone decides the routes and JSON shapes used.
    /// </summary>
    private static FinanceApi Api(StubHandler stub, bool v2)
    {
        var session = new SessionContext();
        session.Set(DemoElmeRoApi.DemoSession);
        return new FinanceApi(new ElmeRoApi(stub.Client(), session, new SystemNetworkStatus()),
            new FeatureFlags(v2 ? ApiFlavor.V2 : ApiFlavor.Legacy));
    }

    /// <summary>
    /// The price arrives as the string "30" while total_price is a number, and both must parse.
    /// Total 501 is above the 500 rows per_page, which the hand-pays test expects to report as
    /// Truncated. The two payments are listed id 9 then id 8 but dated June 2 and June 4, so a
    /// newest-first sort must reorder them.
    /// </summary>
    private const string LegacyDebts = """
        {"data":[{"id":5,"details":"gloves","price":"30","total_price":100,"player_id":3,"player":{"id":3,"name":"Ali"},
          "hand_pay":[{"id":9,"price":70,"old_price":100,"current_price":30,"debt_id":5,"created_at":"2025-06-02 10:00:00"},
                      {"id":8,"price":5,"debt_id":5,"created_at":"2025-06-04 10:00:00"}]}],
         "current_page":1,"from":1,"to":1,"last_page":1,"per_page":500,"total":501}
        """;

    [Fact]
    public async Task Legacy_debts_send_the_listing_query_and_parse_the_page()
    {
        var stub = new StubHandler().On(HttpMethod.Get, "my/debts", LegacyDebts);

        // Page index 0 is sent as page "1", SortSpec("price", true) becomes "-price" (true means
        // descending), the padded " glo " is trimmed, and OnlyOpen is sent as player_has_debts=1.
        var page = await Api(stub, v2: false).GetDebtsAsync(new DebtsQuery(0, 25, new SortSpec("price", true), " glo ", 3, OnlyOpen: true));

        var c = Assert.Single(stub.Calls);
        Assert.Equal(("25", "1", "-price", "glo", "player,handPay", "3", "1"),
            (c.Query("take"), c.Query("page"), c.Query("sort"), c.Query("filter[details]"), c.Query("include"), c.Query("player_id"), c.Query("player_has_debts")));
        var d = Assert.Single(page.Data);
        Assert.Equal((30m, 100m, "Ali", 70m), (d.Price, d.TotalPrice, d.Player?.Name, d.HandPay![0].Price));
    }

    [Fact]
    public async Task V2_debts_map_renamed_columns_and_their_payments()
    {
        var stub = new StubHandler().On(HttpMethod.Get, "admin/v1/debts", """
            {"data":[{"id":5,"details":"x","total":100,"remaining":30,"player":{"id":3},
              "payments":[{"id":9,"debt_id":5,"amount":70,"remaining_before":100,"remaining_after":30}]}],
             "meta":{"current_page":2,"per_page":100,"total":101,"last_page":2}}
            """);

        // Page 2 stays 2 but take 500 is sent as per_page 100, and ascending "price" becomes
        // "remaining" because V2 renames that column.
        var page = await Api(stub, v2: true).GetDebtsAsync(new DebtsQuery(2, 500, new SortSpec("price", false), "x", 3, OnlyOpen: true));

        var c = Assert.Single(stub.Calls);
        Assert.Equal(("100", "2", "remaining", "x", "3", "open", "payments"),
            (c.Query("per_page"), c.Query("page"), c.Query("sort"), c.Query("filter[search]"), c.Query("filter[player_id]"), c.Query("filter[status]"), c.Query("include")));
        var d = Assert.Single(page.Data);
        // V2's remaining fills Price and total fills TotalPrice; PlayerId comes from the nested
        // player since the debt has no player_id; remaining_before and remaining_after fill the
        // payment's OldPrice and CurrentPrice.
        Assert.Equal((30m, 100m, 3, 100m, 30m), (d.Price, d.TotalPrice, d.PlayerId, d.HandPay![0].OldPrice, d.HandPay[0].CurrentPrice));
        // From and To are worked out from meta: page 2 at 100 per page starts at row 101, and the
        // single row makes To 101 as well.
        Assert.Equal((101, 101, 101), (page.Total, page.From, page.To));
    }

    [Fact]
    public async Task Legacy_hand_pays_page_a_cached_snapshot_that_a_write_drops()
    {
        var stub = new StubHandler().On(HttpMethod.Get, "my/debts", LegacyDebts).On(HttpMethod.Post, "hand/pay", "{}");
        var api = Api(stub, v2: false);

        // The first load fetches every debt once (take 500, sort -id, no page) and pages the
        // payments locally. With one per page, page 1 holds id 8 (June 4, the newer) and page 2
        // holds id 9, giving LastPage 2; the second call, with refresh false, is served from that
        // snapshot without a new request.
        var first = await api.GetHandPaysAsync(new HandPaysQuery(1, 1));
        var second = await api.GetHandPaysAsync(new HandPaysQuery(2, 1), refresh: false);

        var c = Assert.Single(stub.Calls);
        Assert.Equal(("500", "-id", null), (c.Query("take"), c.Query("sort"), c.Query("page")));
        Assert.True(first.Truncated);
        Assert.Equal((8, 9, 2, "gloves"), (first.Page.Data[0].Pay.Id, second.Page.Data[0].Pay.Id, first.Page.LastPage, first.Page.Data[0].DebtDetails));

        // The POST must drop the snapshot: the call count goes from 1 to 3, one write plus a fresh
        // GET, even though the reload asks for refresh false.
        await api.CreateHandPayAsync(3, 5, 1, null);
        await api.GetHandPaysAsync(new HandPaysQuery(), refresh: false);
        Assert.Equal(3, stub.Calls.Count);
    }

    [Fact]
    public async Task V2_hand_pays_are_paged_by_the_server_with_the_debt_they_pay()
    {
        var stub = new StubHandler().On(HttpMethod.Get, "admin/v1/hand-pays", """
            {"data":[{"id":9,"debt_id":5,"amount":70,"balance_before":100,"balance_after":30,"player_id":3,"debt":{"id":5,"details":"gloves"}}]}
            """);

        var r = await Api(stub, v2: true).GetHandPaysAsync(new HandPaysQuery(1, 25, new SortSpec("price", true), 3));

        // Descending price becomes "-amount", and the player filter moves under filter[player_id].
        Assert.Equal(("-amount", "3"), (stub.Calls[0].Query("sort"), stub.Calls[0].Query("filter[player_id]")));
        var row = Assert.Single(r.Page.Data);
        // balance_before and balance_after fill OldPrice and CurrentPrice, and the nested debt
        // supplies both DebtId and DebtDetails.
        Assert.Equal((70m, 100m, 30m, 5, "gloves"), (row.Pay.Price, row.Pay.OldPrice, row.Pay.CurrentPrice, row.DebtId, row.DebtDetails));
    }

    /// <summary>
    /// Bodies are compared as exact strings, so key order and missing keys matter: legacy
    /// updateDebt sends only details, the blank notes "  " passed to createPay never reach a body,
    /// and V2 payments post to a route nested under their debt with only the amount.
    /// </summary>
    [Theory]
    [InlineData(false, "createDebt", "POST", "debt", """{"details":"d","price":50,"player_id":3}""")]
    [InlineData(true, "createDebt", "POST", "admin/v1/debts", """{"player_id":3,"amount":50,"details":"d"}""")]
    [InlineData(false, "updateDebt", "PUT", "debt/7", """{"details":"d"}""")]
    [InlineData(true, "deleteDebt", "DELETE", "admin/v1/debts/7", null)]
    [InlineData(false, "createPay", "POST", "hand/pay", """{"price":50,"player_id":3,"debt_id":7}""")]
    [InlineData(true, "createPay", "POST", "admin/v1/debts/7/payments", """{"amount":50}""")]
    [InlineData(false, "deletePay", "DELETE", "hand/pay/7", null)]
    [InlineData(true, "deletePay", "DELETE", "admin/v1/hand-pays/7", null)]
    [InlineData(false, "createSale", "POST", "sale", """{"details":"d","price":50}""")]
    [InlineData(true, "createSale", "POST", "admin/v1/sales", """{"details":"d","amount":50}""")]
    [InlineData(false, "updatePurchase", "PUT", "purchase/7", """{"details":"d","price":50}""")]
    [InlineData(true, "updatePurchase", "PUT", "admin/v1/purchases/7", """{"details":"d","amount":50}""")]
    [InlineData(false, "deletePurchase", "DELETE", "purchase/7", null)]
    public async Task Writes_go_to_their_flavors_route_with_its_body(bool v2, string op, string method, string path, string? body)
    {
        // Registered with no method and an empty path, so that one "{}" reply answers whatever
        // request each case makes.
        var stub = new StubHandler().On(null, "", "{}");
        var api = Api(stub, v2);

        // The default arm runs deletePurchase, so any op name not matched above deletes purchase
        // 7.
        await (op switch
        {
            "createDebt" => api.CreateDebtAsync(3, 50, "d"),
            "updateDebt" => api.UpdateDebtAsync(7, "d"),
            "deleteDebt" => api.DeleteDebtAsync(7),
            "createPay" => api.CreateHandPayAsync(3, 7, 50, "  "),
            "deletePay" => api.DeleteHandPayAsync(7),
            "createSale" => api.CreateLedgerAsync(LedgerKind.Sales, "d", 50),
            "updatePurchase" => api.UpdateLedgerAsync(LedgerKind.Purchases, 7, "d", 50),
            _ => api.DeleteLedgerAsync(LedgerKind.Purchases, 7),
        });

        var c = Assert.Single(stub.Calls);
        Assert.Equal((method, path, body), (c.Method.Method, c.Path, c.Body));
    }

    [Fact]
    public async Task Legacy_ledger_asks_for_whole_days_of_the_normalized_range()
    {
        var stub = new StubHandler().On(HttpMethod.Get, "my/sales", """{"data":[{"id":1,"price":"6000","captain":{"id":3,"name":"Saif"}}],"total":1}""");

        var page = await Api(stub, v2: false).GetLedgerAsync(LedgerKind.Sales, new LedgerQuery(June, Details: "water"));

        var c = Assert.Single(stub.Calls);
        // Legacy sales take the dates as whole-day timestamps under capitalized FromDate and
        // ToDate keys, and ask to include the captain.
        Assert.Equal(("2025-06-01 00:00:00", "2025-06-30 23:59:59", "captain", "water"),
            (c.Query("FromDate"), c.Query("ToDate"), c.Query("include"), c.Query("filter[details]")));
        Assert.Equal((6000m, "Saif"), (page.Data[0].Price, page.Data[0].Captain?.Name));
    }

    [Fact]
    public async Task V2_ledger_filters_by_dates_and_reads_amount_and_recorder()
    {
        var stub = new StubHandler().On(HttpMethod.Get, "admin/v1/purchases", """{"data":[{"id":1,"amount":-40,"price":99,"recorded_by":{"name":"Hasan"}}]}""");

        var page = await Api(stub, v2: true).GetLedgerAsync(LedgerKind.Purchases, new LedgerQuery(June));

        // V2 sends plain dates under filter[from] and filter[to].
        Assert.Equal(("2025-06-01", "2025-06-30"), (stub.Calls[0].Query("filter[from]"), stub.Calls[0].Query("filter[to]")));
        // amount wins over price (99 is ignored), a negative amount is kept as is, and recorded_by
        // fills the Captain slot.
        Assert.Equal((-40m, "Hasan"), (page.Data[0].Price, page.Data[0].Captain?.Name));
    }

    [Fact]
    public async Task Legacy_cash_summary_keeps_the_totals_when_the_debts_fail()
    {
        var stub = new StubHandler()
            .On(HttpMethod.Get, "total/my/purchases", """{"subscription":"1000","sales":[{"total":300,"count":3}],"purchase":[{"total":500,"count":2}]}""")
            .On(HttpMethod.Get, "my/debts", """{"message":"down"}""", HttpStatusCode.InternalServerError);

        // The legacy summary needs two requests, the totals and the debts; the debts one is
        // answered with a 500.
        var load = await Api(stub, v2: false).GetCashSummaryAsync(June);

        // These keys are lower camel case (fromDate), unlike the ledger's FromDate, and are read
        // from the first recorded call, the totals request.
        Assert.Equal(("2025-06-01 00:00:00", "2025-06-30 23:59:59"), (stub.Calls[0].Query("fromDate"), stub.Calls[0].Query("toDate")));
        // Totals survive the failed debts call: Income is 1000 subscription plus 300 sales = 1300,
        // Net is 1300 less 500 purchases = 800, Debts stays null, and the failure is kept in
        // DebtsError.
        Assert.Equal((1300m, 800m, null), (load.Summary!.Income, load.Summary.Net, load.Summary.Debts));
        Assert.Equal(ApiErrorKind.Server, Assert.IsType<ApiException>(load.DebtsError).Kind);
    }

    [Fact]
    public async Task V2_cash_summary_is_one_call_with_the_servers_figures()
    {
        var stub = new StubHandler().On(HttpMethod.Get, "admin/v1/finance/summary", """
            {"data":{"subscriptions":{"total":1000,"count":4},"purchases":{"total":500,"count":2},"collected":{"total":70,"count":1},
              "debts":{"outstanding":30,"debtors_count":1,"opened_total":100,"opened_count":1,"top":[{"player":{"id":3,"name":"Ali"},"remaining":30,"debts_count":1}]},"net":480}}
            """);

        var s = (await Api(stub, v2: true).GetCashSummaryAsync(June)).Summary!;

        Assert.Equal(("2025-06-01", "2025-06-30"), (stub.Calls[0].Query("from"), stub.Calls[0].Query("to")));
        // Net is the server's 480 and is not recomputed; 1000 income less 500 purchases would give
        // 500.
        Assert.Equal((1000m, 4, 480m, 70m), (s.Income, s.SubscriptionsCount, s.Net, s.Collected.Total));
        Assert.Equal(("Ali", 30m), (s.TopDebtors[0].Player.Name, s.Debts.Outstanding));
    }

    [Theory]
    [InlineData(false, "player/info", "filter[name]")]
    [InlineData(true, "admin/v1/lookups/players", "search")]
    public async Task Player_search_sends_the_trimmed_term(bool v2, string path, string key)
    {
        var stub = new StubHandler().On(HttpMethod.Get, path, """{"data":[{"id":3,"name":"Ali"}]}""");

        var found = await Api(stub, v2).SearchPlayersAsync(" Al ");

        // The term is trimmed from " Al " to "Al" before it is sent under each flavor's key.
        Assert.Equal(("Al", "Ali"), (stub.Calls[0].Query(key), Assert.Single(found).Name));
    }

    [Fact]
    public async Task A_body_that_is_not_json_is_a_bad_response()
    {
        var stub = new StubHandler().On(HttpMethod.Get, "my/debts", "<html>");

        // The stub answers "<html>" with a success status, so the error comes from parsing the
        // body, not from the status.
        var ex = await Assert.ThrowsAsync<ApiException>(() => Api(stub, v2: false).GetDebtsAsync(new DebtsQuery()));

        Assert.Equal(ApiErrorKind.BadResponse, ex.Kind);
    }

    [Fact]
    public async Task A_rejected_debt_marks_its_fields_and_a_failed_load_fills_the_page_error()
    {
        var loc = FinanceTestKit.Loc();
        var stub = new StubHandler()
            .On(HttpMethod.Post, "debt", """{"message":"invalid","errors":{"player_id":["pick a player"]}}""", HttpStatusCode.UnprocessableEntity)
            .On(HttpMethod.Get, "my/debts", """{"message":"down"}""", HttpStatusCode.InternalServerError);
        var page = await FinanceTestKit.Opened(new DebtsViewModel(Api(stub, v2: false), await FinanceTestKit.AdminAsync(), loc));
        // The page error is expected to match ForLoad for an exception of kind Server, status 500
        // and message "down", as parsed from the stub's reply.
        Assert.Equal(FinanceErrors.ForLoad(new ApiException(ApiErrorKind.Server, 500, "down"), loc), page.Error);

        var form = new DebtFormViewModel(Api(stub, v2: false), loc, null, _ => Task.CompletedTask, () => { });
        // Player, amount and details are all filled in so local validation passes and the save
        // reaches the server, which answers 422.
        form.Player.Preset(new PlayerRef { Id = 3, Name = "Ali" });
        form.AmountText = "10";
        form.Details = "d";
        await form.SaveCommand.ExecuteAsync(null);

        // The server's player_id message lands on PlayerError, and FormError stays null because
        // the rejection was tied to a field.
        Assert.Equal(("pick a player", null), (form.PlayerError, form.FormError));
    }
}
