/*
 * Checks the pure billing rules the pages rest on: reading typed amounts, deriving totals and
 * pay-now amounts, building legacy and v2 request bodies, and telling subscription, invoice and
 * plan states. Each test calls a static helper on BillingMath, SubscriptionRules or
 * MyPlanViewModel with fixed inputs and a fixed Today, so no API or page is involved.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Billing;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.ViewModels.Billing;

namespace ElmeRo.Core.Tests.Billing;

/// <summary>The money, date and status rules under the billing pages.</summary>
public class BillingRulesTests
{
    private static readonly DateOnly Today = new(2026, 5, 10);
    private static readonly Localizer Loc = new(Localizer.English);

    /// <summary>
    /// Only the start, its date, activation, price, discount and payment vary between tests; PayNow
    /// defaults to off with no amount.
    /// </summary>
    private static SubscriptionValues Values(StartMode mode, DateOnly? from = null, bool active = true,
        string price = "", string discount = "", PayNow? pay = null)
        => new(100, 2, active, true, false, mode, from, price, discount, pay ?? new PayNow(false, ""));

    /// <summary>
    /// Commas and spaces are taken as grouping, and Arabic-Indic and Extended Arabic-Indic digits
    /// are read as 0 to 9. Fractions, signs, empty text and a 20-digit value beyond the long range
    /// all give null rather than a number.
    /// </summary>
    [Theory]
    [InlineData("1,250", 1250L)]
    [InlineData("١٢٥٠", 1250L)]
    [InlineData("۱۲ ۵۰", 1250L)]
    [InlineData("12.5", null)]
    [InlineData("-5", null)]
    [InlineData("", null)]
    [InlineData("99999999999999999999", null)]
    public void Amounts_read_whole_numbers_in_any_digit_set(string text, long? expected)
        => Assert.Equal(expected, BillingMath.ParseAmount(text));

    /// <summary>
    /// A typed price replaces the plan price, and a fractional plan price loses its fraction (12.5
    /// gives 12). A discount above the price floors the total at 0 (30000 less 50000), and
    /// unreadable price text gives 0.
    /// </summary>
    [Theory]
    [InlineData(35000, "", "", 35000)]
    [InlineData(12.5, "", "", 12)]
    [InlineData(35000, "40000", "5000", 35000)]
    [InlineData(35000, "30000", "50000", 0)]
    [InlineData(35000, "abc", "", 0)]
    public void The_billed_total_takes_the_typed_price_or_the_plan_price_less_the_discount(double card, string price, string discount, long expected)
        => Assert.Equal(expected, BillingMath.BilledTotal((decimal)card, price, discount));

    /// <summary>
    /// With pay-now on and no amount, the whole total is recorded. An unreadable amount records
    /// nothing and leaves the status unpaid. A zero total counts as paid even with pay-now off.
    /// </summary>
    [Theory]
    [InlineData(false, "5000", 30000, null, "unpaid")]
    [InlineData(true, "", 30000, 30000L, "paid")]
    [InlineData(true, "10000", 30000, 10000L, "partial")]
    [InlineData(true, "abc", 30000, null, "unpaid")]
    [InlineData(false, "", 0, null, "paid")]
    public void Pay_now_records_the_typed_amount_or_the_whole_total(bool on, string amount, long total, long? paid, string status)
    {
        var pay = new PayNow(on, amount);
        Assert.Equal(paid, BillingMath.PayNowAmount(pay, total));
        Assert.Equal(status, BillingMath.ExpectedStatus(pay, total));
    }

    [Fact]
    public void The_payment_part_carries_a_reference_only_with_money_and_a_zero_part_only_when_explicit()
    {
        // Off and not explicit yields no payment part at all.
        Assert.Null(BillingMath.PaymentPart(new PayNow(false, "", "card", "R-1"), 30000, explicitPart: false));
        // Forced explicitly, the part carries amount 0 and the method but drops the R-1 reference,
        // since no money moves.
        Assert.Equal(new Dictionary<string, object?> { ["amount"] = 0L, ["method"] = "card" },
            BillingMath.PaymentPart(new PayNow(false, "", "card", "R-1"), 30000, explicitPart: true));
        // Once there is an amount, the reference is sent trimmed.
        Assert.Equal("R-1", BillingMath.PaymentPart(new PayNow(true, "100", "card", " R-1 "), 30000, false)!["reference"]);
        // A line of 2×5000 plus a line with an unreadable quantity gives a subtotal of 10000. The
        // 20000 discount is capped at that, so subtotal, discount and total come out as 10000,
        // 10000 and 0.
        Assert.Equal((10000L, 10000L, 0L), BillingMath.DraftTotals([("2", "5000"), ("x", "100")], "20000"));
    }

    /// <summary>
    /// A Date start without a date falls back to the plain endpoint. Every row passes active false,
    /// yet is_active comes out 1 except for a Today start.
    /// </summary>
    [Theory]
    [InlineData(StartMode.Today, false, "subscription", 0)]
    [InlineData(StartMode.Date, true, "add/by/new-date/subscription", 1)]
    [InlineData(StartMode.Date, false, "subscription", 1)]
    [InlineData(StartMode.Last, false, "add/by/last/subscription", 1)]
    public void The_legacy_create_picks_the_endpoint_by_start(StartMode mode, bool dated, string endpoint, int isActive)
    {
        var (path, body) = SubscriptionRules.BuildLegacyCreate(Values(mode, dated ? Today : null, active: false));
        Assert.Equal((endpoint, isActive), (path, body["is_active"]));
        // Legacy sends from_date as the date plus a midnight time, and only when a date was given.
        Assert.Equal(dated ? "2026-05-10 00:00:00" : null, body.GetValueOrDefault("from_date"));
    }

    [Fact]
    public void The_v2_create_sends_only_known_prices_and_an_explicit_zero_payment()
    {
        var body = SubscriptionRules.BuildCreateV2(Values(StartMode.Date, Today, discount: "0"), 35000m);
        // The empty price and the zero discount are left out, while the payment part is sent with
        // amount 0 even though pay-now is off.
        Assert.Equal(["card_id", "is_sms", "is_whatsapp", "payment", "player_id", "start_date"], body.Keys.Order());
        // Unlike legacy, v2 sends start_date as a bare ISO date.
        Assert.Equal(("2026-05-10", true), (body["start_date"], body["is_sms"]));
        Assert.Equal(0L, ((Dictionary<string, object?>)body["payment"]!)["amount"]);
        Assert.Equal(30000L, SubscriptionRules.BuildCreateV2(Values(StartMode.Today, price: "30000"), 35000m)["price"]);
    }

    [Theory]
    [InlineData(StartMode.Today, null, "from_date", "2026-05-10")]
    [InlineData(StartMode.Date, "2026-06-01", "from_date", "2026-06-01")]
    [InlineData(StartMode.Last, "2026-06-01", "from_last", null)]
    public void The_v2_renewal_starts_from_a_day_or_from_the_last_one(StartMode mode, string? from, string expectedMode, string? start)
    {
        // Today is passed separately so a Today start can fill start_date with it; a Last start
        // sends from_last and no start_date.
        var body = SubscriptionRules.BuildRenewV2(Values(mode, from is null ? null : DateOnly.Parse(from)), 35000m, Today);
        Assert.Equal((expectedMode, start), (body["mode"], body.GetValueOrDefault("start_date")));
    }

    /// <summary>
    /// Expiry is set at 03:00 on Today plus the given days: 3 or more is active, and 0 to 2 is
    /// expiring, so the last day still counts. A past or missing date is expired. A server day
    /// count, when present, outranks the date (10 days by date but 2 by server gives expiring), and
    /// an inactive subscription is Inactive whatever its dates.
    /// </summary>
    [Theory]
    [InlineData(true, 3, null, SubscriptionStatus.Active)]
    [InlineData(true, 2, null, SubscriptionStatus.Expiring)]
    [InlineData(true, 0, null, SubscriptionStatus.Expiring)]
    [InlineData(true, -1, null, SubscriptionStatus.Expired)]
    [InlineData(true, 10, 2, SubscriptionStatus.Expiring)]
    [InlineData(true, null, null, SubscriptionStatus.Expired)]
    [InlineData(false, 10, null, SubscriptionStatus.Inactive)]
    public void A_legacy_status_follows_the_days_left_counting_the_last_day(bool active, int? endIn, int? serverDays, SubscriptionStatus expected)
    {
        var s = new Subscription { IsActive = active, NumberOfDaysLeft = serverDays, ExpairDate = endIn is { } d ? BillingMath.Iso(Today.AddDays(d)) + " 03:00:00" : null };
        Assert.Equal(expected, SubscriptionRules.StatusOf(s, Today));
    }

    /// <summary>
    /// An end yesterday starts the renewal today; an end today or no end date starts it from the
    /// last one.
    /// </summary>
    [Theory]
    [InlineData(-1, StartMode.Today)]
    [InlineData(0, StartMode.Last)]
    [InlineData(null, StartMode.Last)]
    public void A_renewal_starts_today_once_the_last_one_ended(int? endIn, StartMode expected)
        => Assert.Equal(expected, SubscriptionRules.RenewStartMode(endIn is { } d ? BillingMath.Iso(Today.AddDays(d)) : null, Today));

    [Fact]
    public void An_expired_player_renews_from_the_latest_membership_with_the_player_stitched_on()
    {
        var player = new ExpiredPlayer
        {
            Id = 5, Name = "Ali",
            Subscriptions = [new Subscription { Id = 1, ExpairDate = "2026-01-01" }, new Subscription { Id = 2, ExpairDate = "2026-03-01" }],
        };
        // The chosen membership has the later expiry, which is also the last one listed here. It
        // gains the owner's id and a Player carrying the owner's name.
        var last = SubscriptionRules.LastSubscriptionOf(player)!;
        Assert.Equal((2, 5, "Ali"), (last.Id, last.PlayerId, last.Player?.Name));
    }

    /// <summary>
    /// Paying needs a positive balance on an unpaid or partial invoice. Voiding needs no live
    /// payment, so a paid invoice whose only payment was voided can be voided, and a void invoice
    /// offers neither.
    /// </summary>
    [Theory]
    [InlineData("unpaid", 100, false, true, true)]
    [InlineData("partial", 100, true, true, false)]
    [InlineData("paid", 0, false, false, true)]
    [InlineData("void", 100, false, false, false)]
    public void Pay_and_void_are_offered_by_balance_status_and_live_payments(string status, int balance, bool livePayment, bool canPay, bool canVoid)
    {
        var invoice = new Invoice
        {
            Status = status, Balance = balance,
            Payments = [new InvoicePayment { Id = 1, VoidedAt = livePayment ? null : "2026-01-01" }],
        };
        Assert.Equal((canPay, canVoid), (BillingMath.CanPayInvoice(invoice), BillingMath.CanVoidInvoice(invoice)));
    }

    /// <summary>
    /// Expired gives red with no count, and within 14 days gives orange with the count, a negative
    /// count shown as 0. From 15 days there is no message, but the tone stays orange.
    /// </summary>
    [Theory]
    [InlineData("expired", 5, "MyPlan_Banner_expired", null, "Red")]
    [InlineData("active", 14, "MyPlan_Banner_soon", "14", "Orange")]
    [InlineData("trial", -3, "MyPlan_Banner_soon", "0", "Orange")]
    [InlineData("active", 15, null, null, "Orange")]
    public void The_plan_banner_warns_red_when_lapsed_and_orange_within_two_weeks(string status, int? days, string? key, string? arg, string tone)
    {
        // The expected text is built through the same localizer, so the test does not depend on
        // the English wording.
        var expected = key is null ? null : arg is null ? Loc[key] : Loc.Format(key, arg);
        Assert.Equal((expected, tone), MyPlanViewModel.BannerFor(new GymPlanState { Status = status, DaysLeft = days }, Loc));
    }

    [Fact]
    public void Errors_without_a_known_code_show_the_server_sentence_else_the_shared_description()
    {
        // A validation error shows the field message the server sent.
        Assert.Equal("The amount is required.", BillingMath.ErrorMessage(new ApiException(ApiErrorKind.Validation, 422, "Invalid",
            new Dictionary<string, string[]> { ["amount"] = ["The amount is required."] }), Loc));
        // An offline error shows the shared localized text, not the exception's own "down"
        // message.
        Assert.Equal(Loc["Error_Offline"], BillingMath.ErrorMessage(new ApiException(ApiErrorKind.Offline, null, "down"), Loc));
    }
}
