/*
 * Serves the app's API and billing calls from fixed in-memory data instead of any server, so every
 * screen can be filled without a backend. Each row comes from the six-entry Players table and the
 * three DemoCards, and player index i always maps to player Id 100 + i. Dates are offsets from
 * today, passed through D or Iso, so the tables shift daily. Write methods return completed tasks
 * or rebuilt objects and change no state. Queries, ids, bodies and cancellation tokens are mostly
 * ignored. The invoice methods all route through DemoInvoice, which derives status and amounts
 * from the id.
 */
using System.Globalization;
using System.Text.Json;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.Demo;

public sealed class DemoElmeRoApi : IElmeRoApi, IBillingApi
{
    /// <summary>
    /// Row order matters: index i gives player Id 100 + i, and the length (six) sets how many
    /// subscriptions, V2 rows and invoices are produced.
    /// </summary>
    private static readonly (string Name, string Phone)[] Players =
    {
        ("علي كريم", "07701234567"),
        ("مصطفى حسين", "07809876543"),
        ("Zainab Ahmed", "07501112233"),
        ("حيدر عبد الله الموسوي", "07712223344"),
        ("سارة محمد", "07723334455"),
        ("Omar Khalid", "07734445566"),
    };

    /// <summary>
    /// Price and Days are strings, so each consumer parses them with the invariant culture; rows
    /// pick a card by index modulo three.
    /// </summary>
    private static readonly Card[] DemoCards =
    {
        new Card { Id = 1, Name = "شهري", Price = "35000", Days = "30" },
        new Card { Id = 2, Name = "3 أشهر", Price = "90000", Days = "90" },
        new Card { Id = 3, Name = "سنوي", Price = "300000", Days = "365" },
    };

    // ── Dates — anchored to "today" so the expiring/expired tabs always show rows.
    private static UserRef P(int i) => new() { Id = 100 + i, Name = Players[i].Name, Phone = Players[i].Phone };
    /// <summary>
    /// Read on every call, so data built after midnight moves a day forward compared to data built
    /// before it.
    /// </summary>
    private static DateTime Today => DateTime.Today;
    /// <summary>
    /// Only the date shifts; the time of day is always 03:20:11, e.g. D(-7) gives last week's date
    /// at that time.
    /// </summary>
    private static string D(int days) => Today.AddDays(days).ToString("yyyy-MM-dd 03:20:11", CultureInfo.InvariantCulture);
    private static string Iso(int days) => Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The query is ignored; all six players come back on every call.
    /// </summary>
    public Task<PageOf<Subscription>> GetSubscriptionsLegacyAsync(LegacySubscriptionQuery query, CancellationToken ct = default)
    {
        var list = Enumerable.Range(0, Players.Length).Select(i =>
        {
            // Cycles the cards: players 0 and 3 get the 30-day card, 1 and 4 the 90-day card, 2
            // and 5 the 365-day card.
            var card = DemoCards[i % DemoCards.Length];
            // Each later player started a week earlier; player 2 starts 14 days ago and, on the
            // 365-day card, expires 351 days from today.
            var startOff = -i * 7;
            // The end date is start plus card length, except player 1, whose end date is forced to
            // two days from today; player 4 is marked inactive.
            var days = int.Parse(card.Days!, CultureInfo.InvariantCulture);
            return new Subscription
            {
                Id = 57700 + i,
                IsActive = i != 4,
                IsSms = i % 2 == 0,
                IsWhatsapp = i % 3 == 0,
                PlayerId = 100 + i,
                CardId = card.Id,
                StartDate = D(startOff),
                ExpairDate = D(i == 1 ? 2 : startOff + days),
                Player = P(i),
                Card = card,
            };
        }).ToList();
        // The paging numbers are constants and do not depend on the query or on the six rows
        // returned.
        return Task.FromResult(new PageOf<Subscription>(list, 1, 25, 132, 6));
    }

    /// <summary>
    /// page and take are ignored; the first four players each get one subscription that has ended.
    /// </summary>
    public Task<PageOf<ExpiredPlayer>> GetExpiredPlayersAsync(int page, int take, CancellationToken ct = default)
    {
        // Player i started 40 + i days ago and expired 10 + 3i days ago, so player 3 expired 19
        // days ago.
        var list = Enumerable.Range(0, 4).Select(i => new ExpiredPlayer
        {
            Id = 100 + i, Name = Players[i].Name, Phone = Players[i].Phone,
            Subscriptions = [new Subscription { Id = 57600 + i, IsActive = true, PlayerId = 100 + i, CardId = DemoCards[i % 3].Id, StartDate = D(-40 - i), ExpairDate = D(-10 - i * 3) }],
        }).ToList();
        return Task.FromResult(new PageOf<ExpiredPlayer>(list, 1, 25, 4, 1));
    }

    /// <summary>
    /// Every player is reported as having a prior subscription.
    /// </summary>
    public Task<bool> HasPreviousSubscriptionAsync(int playerId, CancellationToken ct = default)
        => Task.FromResult(true);

    public Task SaveSubscriptionLegacyAsync(string endpoint, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => Task.CompletedTask;

    public Task UpdateSubscriptionLegacyAsync(int id, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => Task.CompletedTask;

    public Task DeleteSubscriptionLegacyAsync(int id, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Two rows: Id 31 expires 345 days ahead, and Id 12 expired 20 days ago though IsActive is
    /// still true.
    /// </summary>
    public Task<PageOf<LegacyGymSubscription>> GetMyGymSubscriptionsAsync(int page, int take, CancellationToken ct = default)
    {
        // Two entries on purpose: one active, one already expired.
        var card = new Card { Id = 1, Name = "Yearly", Price = "1200000", Days = "365" };
        var all = new List<LegacyGymSubscription>
        {
            new() { Id = 31, IsActive = true, IsSms = true, IsWhatsapp = true, StartDate = D(-20), ExpairDate = D(345), CardId = 1, Card = card },
            new() { Id = 12, IsActive = true, IsSms = true, StartDate = D(-385), ExpairDate = D(-20), CardId = 1, Card = card },
        };
        // take only trims the list: take 1 returns just Id 31, and take 0 or a negative take
        // returns none; the total stays 2 and the page stays 1.
        return Task.FromResult(new PageOf<LegacyGymSubscription>(all.Take(take).ToList(), 1, take, all.Count, 1));
    }

    /// <summary>
    /// Neither the search text nor v2 filters anything; all six players come back.
    /// </summary>
    public Task<IReadOnlyList<PlayerOption>> SearchPlayersAsync(string search, bool v2, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<PlayerOption>>(
            Enumerable.Range(0, Players.Length).Select(i => new PlayerOption { Id = 100 + i, Name = Players[i].Name, Phone = Players[i].Phone }).ToList());

    /// <summary>
    /// Converts each card's string price and days to numbers, e.g. "90000" becomes 90000m and "90"
    /// becomes 90.
    /// </summary>
    public Task<IReadOnlyList<CardOption>> GetCardOptionsAsync(bool v2, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CardOption>>(DemoCards.Select(c => new CardOption
        {
            Id = c.Id, Name = c.Name,
            Price = decimal.Parse(c.Price!, CultureInfo.InvariantCulture),
            Days = int.Parse(c.Days!, CultureInfo.InvariantCulture),
        }).ToList());

    /// <summary>
    /// Indexed by player index, so V2Sub only accepts i from 0 to 5; index 1 is the "expiring" row
    /// and index 3 the "future" row.
    /// </summary>
    private static readonly string[] V2Statuses = { "active", "expiring", "active", "future", "expired", "active" };

    /// <summary>
    /// Shared by V2Sub (by player index) and DemoInvoice (by id offset), so one cycle covers paid,
    /// partial, unpaid and void.
    /// </summary>
    private static readonly string[] InvoiceStates = { "paid", "partial", "unpaid", "paid", "void", "partial" };

    /// <summary>
    /// Example for i = 1: the 90000 card less a 5000 discount gives price 85000, two days left,
    /// status "expiring", invoice 91 "partial".
    /// </summary>
    private static SubscriptionV2 V2Sub(int i)
    {
        var card = DemoCards[i % DemoCards.Length];
        var price = decimal.Parse(card.Price!, CultureInfo.InvariantCulture);
        // Only player 1 gets a discount; Price and the invoice Total both subtract it.
        var discount = i == 1 ? 5000m : 0m;
        return new SubscriptionV2
        {
            Id = 7 + i, PlayerId = 100 + i, Player = P(i),
            CardId = card.Id, Card = new CardRef { Id = card.Id, Name = card.Name, Price = price, Days = int.Parse(card.Days!, CultureInfo.InvariantCulture) },
            Status = V2Statuses[i], StartDate = Iso(-i * 5), ExpiresAt = Iso(i == 1 ? 2 : 30 - i * 5),
            DaysLeft = i == 1 ? 2 : 30 - i * 5,
            Price = price - discount, Discount = discount,
            IsSms = i % 2 == 0, IsWhatsapp = i % 3 == 0,
            InvoiceId = 90 + i, Invoice = new InvoiceRef { Id = 90 + i, Number = $"PG-2026-0000{90 + i}", Status = InvoiceStates[i], Total = price - discount, Balance = InvoiceStates[i] == "paid" ? 0 : 15000 },
        };
    }

    /// <summary>
    /// The query is ignored; all six V2 rows come back with constant paging figures.
    /// </summary>
    public Task<PageOf<SubscriptionV2>> GetSubscriptionsV2Async(V2SubscriptionQuery query, CancellationToken ct = default)
    {
        var all = Enumerable.Range(0, Players.Length).Select(V2Sub).ToList();
        return Task.FromResult(new PageOf<SubscriptionV2>(all, 1, 25, 132, 6));
    }

    /// <summary>
    /// days, page and perPage are ignored; only the row for player 1 comes back, the one due in two
    /// days.
    /// </summary>
    public Task<PageOf<SubscriptionV2>> GetExpiringSubscriptionsV2Async(int days, int page, int perPage, CancellationToken ct = default)
        => Task.FromResult(new PageOf<SubscriptionV2>(new[] { V2Sub(1) }, 1, 25, 1, 1));

    /// <summary>
    /// Always returns the first player's row with invoice 90, whatever the body holds.
    /// </summary>
    public Task<SubscriptionResultV2> CreateSubscriptionV2Async(IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => Task.FromResult(new SubscriptionResultV2 { Subscription = V2Sub(0), Invoice = DemoInvoice(90) });

    /// <summary>
    /// Delegates to create, so the id is ignored and the result is the same.
    /// </summary>
    public Task<SubscriptionResultV2> RenewSubscriptionV2Async(int id, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => CreateSubscriptionV2Async(body, ct);

    public Task UpdateSubscriptionV2Async(int id, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => Task.CompletedTask;

    public Task DeleteSubscriptionV2Async(int id, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Builds invoice i for any id. Example: id 91 gives idx 1, "partial", discount 5000, total
    /// 25000, paid 10000, balance 15000.
    /// </summary>
    public static Invoice DemoInvoice(int id)
    {
        // Rotate the states so one account exercises every status the product has.
        var idx = Math.Abs(id - 90) % Players.Length;
        // Ids 90 to 95 give each state once; the offset wraps, so id 96 or 84 also gives idx 0,
        // "paid".
        var status = InvoiceStates[idx];

        // The lifecycle the product implies, made explicit: subtotal − discount − paid = balance.
        var subtotal = 30000m;
        var discount = idx == 1 ? 5000m : 0m;
        var total = subtotal - discount;
        // A paid invoice is paid in full; partial is always 10000; unpaid and void pay nothing.
        var paid = status switch { "paid" => total, "partial" => 10000m, _ => 0m };

        // idx 2 (id 92) is a manual invoice with no subscription, unpaid and with no payments;
        // other ids link to subscription 7 + idx.
        return new Invoice
        {
            Id = id,
            Number = $"PG-2026-0000{id}",
            Kind = idx == 2 ? "manual" : "player_subscription",
            SubscriptionId = idx == 2 ? null : 7 + idx,
            Gym = new GymRef { Name = DemoUser.Gym!.Name },
            PlayerId = 100 + idx, Player = P(idx),
            Subtotal = subtotal, Discount = subtotal - total, Total = total,
            PaidAmount = paid,
            Balance = status == "void" ? 0 : total - paid,
            Status = status,
            IssuedAt = Iso(-idx) + "T23:05:00+03:00", DueAt = Iso(15 - idx),
            PeriodStart = Iso(-idx), PeriodEnd = Iso(30 - idx),
            Notes = idx == 0 ? "دفع عند الاستقبال" : null,
            CreatedBy = new UserRef { Id = 7, Name = DemoUser.Name },
            VoidedAt = status == "void" ? Iso(-1) + "T10:00:00+03:00" : null,
            VoidReason = status == "void" ? "أُدخلت بالخطأ" : null,
            Items = [new InvoiceItem { Id = 1, Description = new() { Ar = "اشتراك شهري", En = "Monthly membership" }, Quantity = 1, UnitPrice = subtotal, Total = subtotal }],
            Payments = paid > 0 ?
            [
                new InvoicePayment { Id = 5, Amount = paid, Method = "cash", PaidAt = Iso(-idx) + "T23:06:00+03:00", Reference = "R-1", ReceivedBy = new UserRef { Id = 7, Name = DemoUser.Name } },
                // One reversed payment, so the void state shows in detail too.
                new InvoicePayment { Id = 6, Amount = 5000, Method = "zaincash", PaidAt = Iso(-idx) + "T20:00:00+03:00", ReceivedBy = new UserRef { Id = 7, Name = DemoUser.Name }, VoidedAt = Iso(-idx) + "T21:00:00+03:00", VoidReason = "مكرر" },
            ] : [],
        };
    }

    /// <summary>
    /// Lists ids 90 to 95, one invoice per status; the summary and paging are constants, not sums
    /// of these rows.
    /// </summary>
    public Task<InvoicesPage> GetInvoicesAsync(InvoiceQuery query, CancellationToken ct = default)
    {
        var list = Enumerable.Range(90, Players.Length).Select(DemoInvoice).ToList();
        return Task.FromResult(new InvoicesPage(new PageOf<Invoice>(list, 1, 25, 48, 2), new InvoiceSummary { Total = 1440000, Paid = 1105000, Balance = 335000 }));
    }

    /// <summary>
    /// Any id is accepted and mapped through the offset rule in DemoInvoice.
    /// </summary>
    public Task<Invoice> GetInvoiceAsync(int id, CancellationToken ct = default) => Task.FromResult(DemoInvoice(id));

    public Task<Invoice> CreateInvoiceAsync(IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => Task.FromResult(DemoInvoice(92));

    /// <summary>
    /// Nothing is recorded; the invoice is rebuilt from its id, so the amounts never change.
    /// </summary>
    public Task<Invoice> RecordPaymentAsync(int invoiceId, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
        => Task.FromResult(DemoInvoice(invoiceId));

    public Task<Invoice> VoidPaymentAsync(int invoiceId, int paymentId, string reason, CancellationToken ct = default)
        => Task.FromResult(DemoInvoice(invoiceId));

    public Task<Invoice> VoidInvoiceAsync(int invoiceId, string reason, bool cancelSubscription, CancellationToken ct = default)
        => Task.FromResult(DemoInvoice(invoiceId));

    /// <summary>
    /// Returns an empty array, not a PDF; the export below likewise returns no bytes.
    /// </summary>
    public Task<byte[]> GetInvoicePdfAsync(int invoiceId, string lang, bool receipt, CancellationToken ct = default)
        => Task.FromResult(Array.Empty<byte>());

    public Task<byte[]> ExportInvoicesCsvAsync(InvoiceQuery query, CancellationToken ct = default)
        => Task.FromResult(Array.Empty<byte>());

    // The numbers here tell the whole story at a glance: paid in full, current now,
    // and a past period that ended. The unpaid renewal invoice belongs to the
    // *future* period.
    public Task<GymBilling> GetMyGymBillingAsync(CancellationToken ct = default)
    {
        // Current period runs 355 days back to 10 days ahead, 365 days in all; the unpaid invoice
        // 61 covers the next 365 days, from day 10 to day 375.
        var plan = new GymPlan
        {
            Id = 1, Name = "Yearly", Price = 1200000, Days = 365,
            Description = new() { Ar = "باقة سنوية لكل الميزات", En = "Yearly plan with every feature" },
            MaxPlayers = 500,
        };
        return Task.FromResult(new GymBilling
        {
            Plan = plan,
            Subscription = new GymPlanState { Status = "active", StartDate = Iso(-355), ExpiresAt = Iso(10), DaysLeft = 10 },
            Invoices =
            [
                new Invoice { Id = 50, Number = "MC-2026-000050", Kind = "gym_subscription", Total = 1200000, Balance = 0, Status = "paid", IssuedAt = Iso(-355) + "T10:00:00+03:00", PeriodStart = Iso(-355), PeriodEnd = Iso(10) },
                new Invoice { Id = 61, Number = "MC-2026-000061", Kind = "gym_subscription", Total = 1200000, Balance = 1200000, Status = "unpaid", IssuedAt = Iso(-2) + "T10:00:00+03:00", PeriodStart = Iso(10), PeriodEnd = Iso(375) },
            ],
            History =
            [
                new GymPlanSubscription { Id = 3, Status = "active", StartDate = Iso(-355), ExpiresAt = Iso(10), Plan = new GymPlan { Id = 1, Name = "Yearly" }, Price = 1200000, Invoice = new InvoiceRef { Id = 50, Number = "MC-2026-000050", Status = "paid" } },
                new GymPlanSubscription { Id = 2, Status = "expired", StartDate = Iso(-720), ExpiresAt = Iso(-355), Plan = new GymPlan { Id = 1, Name = "Yearly" }, Price = 1000000 },
            ],
        });
    }

    public Task<byte[]> GetPlatformInvoicePdfAsync(int invoiceId, string lang, CancellationToken ct = default)
        => Task.FromResult(Array.Empty<byte>());

    /// <summary>
    /// Being a property, it builds a new Session on each read, using DemoUser's current value.
    /// </summary>
    public static Session DemoSession => new("demo-token", DemoUser, null);

    /// <summary>
    /// Id 7 matches the CreatedBy and ReceivedBy users on invoices, and GymId equals the gym's
    /// Uuid.
    /// </summary>
    public static readonly User DemoUser = new()
    {
        Id = 7, Name = "حسن علي", Phone = "07700000000", RuleId = 2,
        GymId = "00000000-0000-4000-8000-000000000001",
        Rule = new Rule { Id = 2, Name = "admin" },
        Gym = new Gym { Id = 1, Uuid = "00000000-0000-4000-8000-000000000001", Name = "نادي النخبة", IsActive = true },
    };

    /// <summary>
    /// Credentials are ignored; login always succeeds with the fixed token and DemoUser.
    /// </summary>
    public Task<LoginResponse> LoginAsync(string phone, string password, CancellationToken ct = default)
        => Task.FromResult(new LoginResponse { Token = "demo-token", Success = true, UserAuth = DemoUser });

    public Task<User> GetMeAsync(CancellationToken ct = default) => Task.FromResult(DemoUser);

    public Task LogoutAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Only the first key the dictionary enumerates is matched; endpoint is ignored, and a null or
    /// unmatched query gives 1284.
    /// </summary>
    public Task<int> CountAsync(string endpoint, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default)
        => Task.FromResult(query?.Keys.FirstOrDefault() switch
        {
            "player_not_expaired" => 486,
            "current_day" => 12,
            "player_has_debt" => 37,
            _ => 1284,
        });

    /// <summary>
    /// Profits equals subscription plus sales plus course minus purchase (12450000 + 3150000 +
    /// 750000 − 1900000); debts are not included in that sum.
    /// </summary>
    public Task<FinanceTotals> GetFinanceTotalsAsync(DateRange range, CancellationToken ct = default)
        => Task.FromResult(new FinanceTotals
        {
            Subscription = 12450000,
            Sales = [new SumRow { Total = 3150000, Count = 210 }],
            Purchase = [new SumRow { Total = 1900000, Count = 34 }],
            Course = [new SumRow { Total = 750000, Count = 15 }],
            Debts = [new SumRow { Total = 1120000, Count = 37 }],
            Profits = 14450000,
        });

    /// <summary>
    /// The range is ignored; card Id 4 has no entry in DemoCards.
    /// </summary>
    public Task<IReadOnlyList<CardPurchase>> GetCardPurchasesAsync(DateRange range, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CardPurchase>>(new[]
        {
            new CardPurchase { CardId = 1, Total = 142 },
            new CardPurchase { CardId = 2, Total = 87 },
            new CardPurchase { CardId = 3, Total = 41 },
            new CardPurchase { CardId = 4, Total = 9 },
        });

    /// <summary>
    /// Builds new Card objects on each call, equal in value to DemoCards, so callers never receive
    /// the shared static instances.
    /// </summary>
    public Task<IReadOnlyList<Card>> GetMyCardsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<Card>>(new[]
        {
            new Card { Id = 1, Name = "شهري", Price = "35000", Days = "30" },
            new Card { Id = 2, Name = "3 أشهر", Price = "90000", Days = "90" },
            new Card { Id = 3, Name = "سنوي", Price = "300000", Days = "365" },
        });
}
