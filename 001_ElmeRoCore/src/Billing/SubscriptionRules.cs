using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Billing;

/// <summary>
/// The subscription logic shared by both platforms. Two create / renew paths (legacy and v2),
/// the status ladder, and the receipt.
/// </summary>
/// <remarks>
/// These gyms have live subscription data, so the legacy contract is kept exactly as it was: the
/// form never sends the prices it showed, and the receipt only means something when it is printed.
/// </remarks>
public static class SubscriptionRules
{
    /// <summary>
    /// Three days or fewer left counts as expiring; StatusOf moves from Active to Expiring once
    /// days left drop to this value.
    /// </summary>
    public const int ExpiringDays = 3;
    /// <summary>
    /// Default for how many days ahead an ending membership is looked for; it is one of
    /// EndingWithinChoices.
    /// </summary>
    public const int DefaultEndingWithin = 7;

    /// <summary>The four legacy endpoints differ only in where the day to count from comes from.</summary>
    public static string LegacyEndpoint(StartMode mode) => mode switch
    {
        StartMode.Date => "add/by/new-date/subscription",
        StartMode.Last => "add/by/last/subscription",
        _              => "subscription",
    };

    /// <summary>The renewal option to pick from the last membership's end date.</summary>
    public static StartMode RenewStartMode(string? endDate, DateOnly today)
    {
        // An end date that is missing or cannot be parsed gives StartMode.Last, as does an end of
        // today or later.
        var end = BillingMath.ParseDay(endDate);
        return end is { } e && e < today ? StartMode.Today : StartMode.Last;
    }

    /// <summary>The legacy API sends 1 / 0, never true / false.</summary>
    public static int Flag(bool value) => value ? 1 : 0;

    /// <summary>A begin date. A day alone is read at a different time each day — <c>from_date</c> is a stamp.</summary>
    public static string ToFromDate(DateOnly day) => BillingMath.Iso(day) + " 00:00:00";

    /// <summary>Start date: a date under “new date”; today under “starts today”; the last membership's end under “after the last one”.</summary>
    public static (string Endpoint, Dictionary<string, object?> Body) BuildLegacyCreate(SubscriptionValues v)
    {
        // is_active is sent only as chosen for a "starts today" membership; a dated or "after the
        // last one" membership is always sent active.
        var body = new Dictionary<string, object?>
        {
            ["player_id"]   = v.PlayerId,
            ["card_id"]     = v.CardId,
            ["is_active"]   = v.StartMode == StartMode.Today ? Flag(v.IsActive) : 1,
            ["is_sms"]      = Flag(v.IsSms),
            ["is_whatsapp"] = Flag(v.IsWhatsapp),
        };

        // Date mode without a FromDate drops through and is sent as a "starts today" request.
        if (v.StartMode == StartMode.Date && v.FromDate is { } from)
        {
            body["from_date"] = ToFromDate(from);
            return (LegacyEndpoint(StartMode.Date), body);
        }

        // Every mode other than Last, including Date without a day, maps to the "starts today"
        // endpoint.
        var mode = v.StartMode == StartMode.Last ? StartMode.Last : StartMode.Today;
        return (LegacyEndpoint(mode), body);
    }

    /// <summary>No card and no start date: the endpoint has no notion of either, and silently creating a second membership is a worse failure.</summary>
    public static Dictionary<string, object?> BuildLegacyUpdate(Subscription original, SubscriptionValues v)
    {
        // The body has no player_id, start date or price, so an update cannot move the membership
        // to a different player or different dates.
        var body = new Dictionary<string, object?>
        {
            ["card_id"]     = v.CardId,
            ["is_sms"]      = Flag(v.IsSms),
            ["is_whatsapp"] = Flag(v.IsWhatsapp),
        };

        // is_active goes out only when it changed, so an unchanged form never resends the
        // activation state.
        if (v.IsActive != original.IsActive)
            body["is_active"] = Flag(v.IsActive);

        return body;
    }

    private static void AddBilling(Dictionary<string, object?> body, SubscriptionValues v, decimal? cardPrice)
    {
        // The total is worked out from the card price before price and discount are parsed, so the
        // payment can still be sized when the typed price is blank.
        var total = BillingMath.BilledTotal(cardPrice, v.Price, v.Discount);

        // A blank or unparseable price leaves the key out entirely rather than sending zero.
        if (!string.IsNullOrWhiteSpace(v.Price) && BillingMath.ParseAmount(v.Price) is { } price)
            body["price"] = price;
        // A zero or negative discount is left out, just like a missing one.
        if (BillingMath.ParseAmount(v.Discount) is { } disc && disc > 0)
            body["discount"] = disc;

        // With explicitPart, a zero payment still goes out as an explicit part.
        body["payment"]      = BillingMath.PaymentPart(v.PayNow, total, explicitPart: true);
        // v2 takes JSON booleans here; the 1 / 0 form from Flag is for the legacy API only.
        body["is_sms"]       = v.IsSms;
        body["is_whatsapp"]  = v.IsWhatsapp;
    }

    /// <summary>v2 create. Price and discount are only ever sent when they are known.</summary>
    public static Dictionary<string, object?> BuildCreateV2(SubscriptionValues v, decimal? cardPrice)
    {
        var body = new Dictionary<string, object?>
        {
            ["player_id"] = v.PlayerId,
            ["card_id"]   = v.CardId,
        };

        // Without start_date, the v2 create lets the server choose the start day.
        if (v.StartMode == StartMode.Date && v.FromDate is { } start)
            body["start_date"] = BillingMath.Iso(start);

        AddBilling(body, v, cardPrice);
        return body;
    }

    /// <summary>v2 renew: a day alone (<c>2026-07-01</c>), never the legacy <c>YYYY-MM-DD hh:mm:ss</c>.</summary>
    public static Dictionary<string, object?> BuildRenewV2(SubscriptionValues v, decimal? cardPrice, DateOnly today)
    {
        var fromLast = v.StartMode == StartMode.Last;
        var body = new Dictionary<string, object?>
        {
            ["mode"] = fromLast ? "from_last" : "from_date",
        };

        // A renewal that is not from_last always carries a start_date: the chosen day in Date
        // mode, otherwise today.
        if (!fromLast)
            body["start_date"] = BillingMath.Iso(v.StartMode == StartMode.Date && v.FromDate is { } d ? d : today);

        body["card_id"] = v.CardId;
        AddBilling(body, v, cardPrice);
        return body;
    }

    /// <summary>v2 update changes notifications only — never the plan, the dates, the price or the payment (→ 422).</summary>
    public static Dictionary<string, object?> BuildUpdateV2(SubscriptionValues v) =>
        new()
        {
            ["is_sms"]      = v.IsSms,
            ["is_whatsapp"] = v.IsWhatsapp,
        };

    /// <summary>Whole days left. v2 hands this over as <c>days_left</c>; v1 only has the end date.</summary>
    public static int DaysLeft(int? numberOfDaysLeft, string? expairDate, DateOnly today)
    {
        // A server-given count is only clamped at zero; the +1 below applies only to a count
        // derived from the end date.
        if (numberOfDaysLeft is { } given)
            return Math.Max(0, given);

        var until = BillingMath.DaysUntil(expairDate, today);
        // The end day itself counts as a day left: an end tomorrow gives 1 + 1 = 2, an end today
        // gives 1, and a missing date gives 0.
        return until is null ? 0 : Math.Max(0, until.Value + 1);
    }

    public static SubscriptionStatus StatusOf(Subscription subscription, DateOnly today)
    {
        // Inactive wins over dates, so an inactive membership that has run out still shows as
        // Inactive.
        if (!subscription.IsActive)
            return SubscriptionStatus.Inactive;

        var left = DaysLeft(subscription.NumberOfDaysLeft, subscription.ExpairDate, today);
        // With ExpiringDays = 3, 1 to 3 days left is Expiring, 4 or more is Active, and 0 is
        // Expired.
        if (left <= 0) return SubscriptionStatus.Expired;
        if (left > ExpiringDays) return SubscriptionStatus.Active;
        return SubscriptionStatus.Expiring;
    }

    /// <summary>
    /// Any unknown or null v2 status falls to Inactive.
    /// </summary>
    public static SubscriptionStatus StatusOf(string? v2Status) => v2Status switch
    {
        "expiring" => SubscriptionStatus.Expiring,
        "expired"  => SubscriptionStatus.Expired,
        "future"   => SubscriptionStatus.Future,
        "active"   => SubscriptionStatus.Active,
        _          => SubscriptionStatus.Inactive,
    };

    public static string Tone(SubscriptionStatus status) => status switch
    {
        SubscriptionStatus.Active   => "Teal",
        SubscriptionStatus.Expiring => "Orange",
        SubscriptionStatus.Expired  => "Red",
        SubscriptionStatus.Future   => "Blue",
        _                           => "Gray",
    };

    /// <summary>
    /// The key is built from the enum name, so renaming a SubscriptionStatus member needs a
    /// matching Subs_Status_ localisation key.
    /// </summary>
    public static string Label(SubscriptionStatus status, ILocalizer loc) =>
        loc["Subs_Status_" + status.ToString().ToLowerInvariant()];

    /// <summary>The end dates of the next <paramref name="days"/> days, nearest first.</summary>
    public static IReadOnlyList<string> ExpiringDates(int days, DateOnly from) =>
        Enumerable.Range(0, Math.Max(1, days)).Select(i => BillingMath.Iso(from.AddDays(i))).ToList();

    /// <summary>
    /// An expired player's last membership, as the player form's subscription tab shows it.
    /// The endpoint returns every membership of the expired players with no player on it, so
    /// this stitches the player back on and picks the most recent one; <c>null</c> when the
    /// player has never held one here.
    /// </summary>
    public static Subscription? LastSubscriptionOf(ExpiredPlayer player)
    {
        // Ordinal string order picks the latest end date only while ExpairDate values are
        // zero-padded ISO days; a missing date sorts last.
        var last = (player.Subscriptions ?? [])
                   .OrderByDescending(s => s.ExpairDate ?? "", StringComparer.Ordinal)
                   .FirstOrDefault();
        if (last == null) return null;

        // This fills in the cached subscription object in place, and never overwrites a player the
        // server did send.
        last.Player ??= new UserRef { Id = player.Id, Name = player.Name, Phone = player.Phone, ImageUrl = player.ImageUrl };
        last.PlayerId ??= player.Id;
        return last;
    }

    /// <summary>The reference printed on the receipt and used to find it again in a search.</summary>
    public static string ReceiptReference(int id) => "SUB-" + id.ToString("D6",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Plain text for the small thermal receipt, in the same language the screen is in.
    /// The money and the day are formatted here, never shown again, and the reference is the
    /// formatted form (the wire value drops the leading zeros and would index a different line).
    /// </summary>
    public static PrintableDocument BuildReceipt(ILocalizer loc, string gymName,
        int subscriptionId, string playerName, string? playerPhone, string cardName, decimal? price,
        string start, string end, string printedAt, string? printedBy)
    {
        // D6 pads to six digits, so id 42 prints as SUB-000042; a longer id prints in full.
        var reference = ReceiptReference(subscriptionId);

        var rows = new List<PrintRow>
        {
            new(loc["Subs_Receipt_Reference"], reference, true),
            new(loc["Subs_Field_Player"], playerName),
        };
        if (!string.IsNullOrWhiteSpace(playerPhone))
            rows.Add(new(loc["Billing_Field_Phone"], playerPhone, true));
        rows.Add(new(loc["Subs_Field_Card"], cardName));
        rows.Add(new(loc["Billing_Field_Period"], start + " → " + end, true));
        // With no price there is no amount row at all, rather than a printed zero.
        if (price.HasValue)
            rows.Add(new(loc["Billing_Field_Amount"], BillingMath.Money(price, loc), Strong: true));
        rows.Add(new(loc["Subs_Receipt_PrintedAt"], printedAt, true));
        if (!string.IsNullOrWhiteSpace(printedBy))
            rows.Add(new(loc["Subs_Receipt_PrintedBy"], printedBy!));

        var blocks = new PrintBlock[]
        {
            new PrintHeading(gymName, 16),
            new PrintHeading(loc["Subs_Receipt_Title"], 13),
            new PrintRows(rows),
            new PrintParagraph(loc["Subs_Receipt_Note"], true),
            new PrintParagraph(loc["Subs_Receipt_Thanks"], true),
        };

        // The reference doubles as the document's name, and the right-to-left flag follows the
        // screen language.
        return new PrintableDocument(reference, loc.IsRightToLeft, PaperKind.Receipt80, blocks);
    }

    /// <summary>The choices offered for how many days ahead an ending membership is looked for.</summary>
    public static readonly IReadOnlyList<int> EndingWithinChoices = [3, 7, 14, 30];
}
