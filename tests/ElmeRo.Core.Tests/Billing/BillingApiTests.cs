using System.Net;
using System.Text.Json;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Tests.Support;

namespace ElmeRo.Core.Tests.Billing;

/// <summary>The billing requests ElmeRoApi builds, through a handler standing in for the server.</summary>
public class BillingApiTests
{
    private static ElmeRoApi Api(StubHandler stub)
    {
        var session = new SessionContext();
        session.Set(new Session("tok-1", new User { Id = 1, Rule = new Rule { Name = "admin" } }));
        return new ElmeRoApi(stub.Client(), session, new Network());
    }

    private const string InvoiceJson = """{"data":{"id":91,"number":"PG-91","status":"partial","balance":"15000","payments":[{"id":5,"amount":10000,"method":"cash"}]}}""";

    [Fact]
    public async Task The_legacy_list_sends_its_filters_and_reads_the_flat_page()
    {
        var stub = new StubHandler().On(HttpMethod.Get, "my/subscriptions",
            """{"data":[{"id":7,"is_active":1,"player":{"id":3,"name":"Ali"}}],"current_page":2,"per_page":25,"total":26,"last_page":2}""");

        var page = await Api(stub).GetSubscriptionsLegacyAsync(new LegacySubscriptionQuery(2, 25, "expair_date", null, true, null, "2026-05-10,2026-05-11"));

        var call = Assert.Single(stub.Calls);
        Assert.Equal(("25", "2", "expair_date", "player,card"), (call.Query("take"), call.Query("page"), call.Query("sort"), call.Query("include")));
        Assert.Equal(("1", "2026-05-10,2026-05-11"), (call.Query("filter[is_active]"), call.Query("filter[expair_date]")));
        Assert.Null(call.Query("filter[start_date]"));
        Assert.Equal("Bearer tok-1", call.Request.Headers.Authorization?.ToString());
        Assert.Equal((2, 26, 2), (page.Page, page.Total, page.LastPage));
        Assert.True(page.Rows[0].IsActive);
        Assert.Equal("Ali", page.Rows[0].Player?.Name);
    }

    [Fact]
    public async Task A_v2_renewal_posts_the_body_and_reads_back_the_invoice()
    {
        var stub = new StubHandler().On(HttpMethod.Post, "admin/v1/subscriptions/8/renew",
            """{"data":{"subscription":{"id":12,"player_id":101},"invoice":{"id":90,"number":"PG-90"}}}""");
        var body = SubscriptionRules.BuildRenewV2(new SubscriptionValues(101, 2, true, true, false, StartMode.Last, null, "", "5000",
            new PayNow(true, "40000", "zaincash", "R-1")), 90000m, new DateOnly(2026, 5, 10));

        var result = await Api(stub).RenewSubscriptionV2Async(8, body);

        using var sent = JsonDocument.Parse(stub.Calls[0].Body!);
        var root = sent.RootElement;
        Assert.Equal(("from_last", 5000, true), (root.GetProperty("mode").GetString(), root.GetProperty("discount").GetInt32(), root.GetProperty("is_sms").GetBoolean()));
        Assert.Equal("""{"amount":40000,"method":"zaincash","reference":"R-1"}""", root.GetProperty("payment").GetRawText());
        Assert.Equal(("PG-90", 12), (result.Invoice?.Number, result.Subscription?.Id));
    }

    [Fact]
    public async Task The_invoice_list_pages_and_filters_and_the_export_keeps_the_filters_without_paging()
    {
        var stub = new StubHandler()
            .On(HttpMethod.Get, "admin/v1/invoices/export", "id,number")
            .On(HttpMethod.Get, "admin/v1/invoices",
                """{"data":[{"id":91,"number":"PG-91"}],"meta":{"current_page":2,"per_page":25,"total":26,"last_page":2,"summary":{"total":100,"paid":60,"balance":40}}}""");
        var api = Api(stub);
        var query = new InvoiceQuery(2, 25, "-issued_at", "unpaid", null, "2026-05-01", null, true, "  ab ");

        var result = await api.GetInvoicesAsync(query);
        var csv = await api.ExportInvoicesCsvAsync(query);

        var list = stub.Calls[0];
        Assert.Equal(("2", "25", "unpaid", "2026-05-01", "1", "ab"), (list.Query("page"), list.Query("per_page"),
            list.Query("filter[status]"), list.Query("filter[from]"), list.Query("filter[overdue]"), list.Query("filter[search]")));
        Assert.Null(list.Query("filter[kind]"));
        Assert.Equal((2, 40m), (result.Page.Page, result.Summary?.Balance));
        var export = stub.Calls[1];
        Assert.Equal(("csv", "unpaid", null), (export.Query("format"), export.Query("filter[status]"), export.Query("page")));
        Assert.Equal("text/csv", export.Request.Headers.Accept.Single().MediaType);
        Assert.Equal("id,number", System.Text.Encoding.UTF8.GetString(csv));
    }

    [Fact]
    public async Task Payments_voids_and_the_receipt_pdf_go_to_the_invoice_paths()
    {
        var stub = new StubHandler().On(HttpMethod.Get, "admin/v1/invoices/90/pdf", "%PDF").On(HttpMethod.Post, "admin/v1/invoices/", InvoiceJson);
        var api = Api(stub);

        var paid = await api.RecordPaymentAsync(91, new Dictionary<string, object?> { ["amount"] = 15000L, ["method"] = "cash" });
        await api.VoidPaymentAsync(91, 5, "duplicate");
        await api.VoidInvoiceAsync(91, "wrong", cancelSubscription: true);
        var pdf = await api.GetInvoicePdfAsync(90, "en", receipt: true);

        Assert.Equal((15000m, 5), (paid.Balance, paid.Payments![0].Id));
        Assert.Equal(["admin/v1/invoices/91/payments", "admin/v1/invoices/91/payments/5/void", "admin/v1/invoices/91/void", "admin/v1/invoices/90/pdf"],
            stub.Calls.Select(c => c.Path));
        Assert.Equal("""{"reason":"duplicate"}""", stub.Calls[1].Body);
        Assert.Equal("1", stub.Calls[2].Query("cancel_subscription"));
        Assert.Equal(("receipt", "en"), (stub.Calls[3].Query("format"), stub.Calls[3].Query("lang")));
        Assert.Equal("application/pdf", stub.Calls[3].Request.Headers.Accept.Single().MediaType);
        Assert.Equal("%PDF"u8.ToArray(), pdf);
    }

    [Fact]
    public async Task A_refused_payment_carries_its_code_and_an_empty_invoice_reads_as_a_bad_response()
    {
        var stub = new StubHandler()
            .On(HttpMethod.Post, "admin/v1/invoices/91/payments", """{"message":"Too much","code":"amount_exceeds_balance"}""", HttpStatusCode.UnprocessableEntity)
            .On(HttpMethod.Get, "admin/v1/invoices/92", """{"data":null}""");
        var api = Api(stub);
        var loc = new Localizer(Localizer.English);

        var refused = await Assert.ThrowsAsync<ApiException>(() => api.RecordPaymentAsync(91, new Dictionary<string, object?> { ["amount"] = 1L }));
        Assert.Equal((ApiErrorKind.Validation, "amount_exceeds_balance"), (refused.Kind, refused.Code));
        Assert.Equal(loc["Billing_ErrorCode_amount_exceeds_balance"], BillingMath.ErrorMessage(refused, loc));

        var empty = await Assert.ThrowsAsync<ApiException>(() => api.GetInvoiceAsync(92));
        Assert.Equal(ApiErrorKind.BadResponse, empty.Kind);
    }
}
