/*
 * Serves fixed and generated statistics through the statistics service interface with no backend.
 * Overview, per-card, debt and staff figures are constants. The three time series hash each bucket
 * label from StatsDates into repeatable values scaled by granularity, so the same range always
 * draws the same bars. The expiring list is built from today's date on the injected clock and
 * paged in memory. A renew changes no data and only raises Changed, so listeners refetch and get
 * the same output.
 */
using ElmeRo.Core.Statistics;

namespace ElmeRo.Core.Demo;

/// <summary>
/// Canned <c>gym/v2 · SCREENS/STATS/CONTRACT.md §6</c> reports for the demo build, shaped so
/// every panel has something to draw — a few debtors, expiring players with resolvable plans,
/// staff rows. <see cref="Changed"/> fires on a renew.
/// </summary>
public sealed class DemoStatisticsService : IStatisticsService
{
    /// <summary>
    /// Used only to find today's local date for the expiring list, which keeps that list testable
    /// with a fake TimeProvider.
    /// </summary>
    private readonly TimeProvider _clock;

    public DemoStatisticsService(TimeProvider clock) => _clock = clock;

    /// <summary>
    /// All three capability flags are true, and each matching method below returns data.
    /// </summary>
    public bool IsV2 => true;
    public bool SupportsStaff => true;
    public bool SupportsPdf => true;

    /// <summary>Raised when a renew posts in the demo.</summary>
    public event System.EventHandler? Changed;

    /// <summary>A deterministic per-bucket value so bar charts are not featureless.</summary>
    private static int Wave(string bucket, int min, int span)
    {
        // The fold starts at 17 and computes a * 31 + c per character, wrapping on overflow in the
        // default unchecked context, so the same label always yields the same hash.
        int h = bucket.Aggregate(17, (a, c) => a * 31 + c);
        // The uint casts keep a negative hash from giving a negative remainder, and Max(1, span)
        // avoids division by zero. The result lies in [min, min + span - 1]; with min 1 and span
        // 5, it is 1 to 5, and a span of zero or less always gives min.
        return min + (int)((uint)h % (uint)System.Math.Max(1, span));
    }

    private static IEnumerable<string> Buckets(StatsParams p) =>
        StatsDates.BucketsOf(p.Range, p.Granularity).Select(StatsDates.Text);

    /// <summary>Coarser granularities scale the wave amplitudes so a weekly or monthly bucket
    /// looks bigger than a day’s (purely cosmetic — the demo’s numbers are invented anyway).</summary>
    private static int Scale(StatsParams p) => p.Granularity switch
    {
        Granularity.Week => 6,
        Granularity.Month => 26,
        _ => 1,
    };

    /// <summary>
    /// Ignores p, so every range shows the same totals. Net equals subscriptions + sales + courses
    /// - purchases (12.45M + 3.15M + 0.75M - 1.9M = 14.45M), the same formula the revenue series
    /// uses.
    /// </summary>
    public Task<StatsOverview> GetOverviewAsync(StatsParams p, CancellationToken ct = default) =>
        Task.FromResult(new StatsOverview
        {
            Players = new() { Total = 1284, Active = 486, Expired = 702, NeverSubscribed = 96, New = 58, Expiring7d = 23 },
            Subscriptions = new() { New = 41, Renewals = 137, Active = 486 },
            Revenue = new()
            {
                Subscriptions = 12_450_000m, Sales = 3_150_000m, Purchases = 1_900_000m, Courses = 750_000m,
                Net = 14_450_000m, Collected = 11_800_000m, DebtsOutstanding = 1_120_000m,
            },
            Previous = new()
            {
                Players = new() { New = 51 },
                Subscriptions = new() { New = 44, Renewals = 122 },
                Revenue = new() { Subscriptions = 11_200_000m, Sales = 3_300_000m, Purchases = 1_650_000m, Courses = 600_000m, Net = 13_450_000m, Collected = 10_900_000m },
            },
        });

    public Task<IReadOnlyList<PlayersPoint>> GetPlayersSeriesAsync(StatsParams p, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<PlayersPoint>>(Buckets(p).Select(b => new PlayersPoint
        {
            Bucket = b, New = Wave(b, 1, 5) * Scale(p), Active = 440 + Wave(b + "a", 0, 60), Expired = Wave(b + "e", 0, 4) * Scale(p),
        }).ToList());

    public Task<IReadOnlyList<SubscriptionsPoint>> GetSubscriptionsSeriesAsync(StatsParams p, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<SubscriptionsPoint>>(Buckets(p).Select(b => new SubscriptionsPoint
        {
            Bucket = b, New = Wave(b + "n", 0, 4) * Scale(p), Renewals = Wave(b + "r", 2, 6) * Scale(p),
        }).ToList());

    public Task<IReadOnlyList<RevenuePoint>> GetRevenueSeriesAsync(StatsParams p, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<RevenuePoint>>(Buckets(p).Select(b =>
        {
            // A daily Wave of 300 gives 300,000; in a monthly bucket it is multiplied by 26,
            // giving 7,800,000.
            decimal subs = Wave(b + "s", 250, 250) * 1000m * Scale(p);
            decimal sales = Wave(b + "x", 60, 70) * 1000m * Scale(p);
            decimal purchases = Wave(b + "p", 20, 60) * 1000m * Scale(p);
            decimal courses = Wave(b + "c", 0, 40) * 1000m * Scale(p);
            // Collected is fixed at 90% of subscription revenue.
            return new RevenuePoint { Bucket = b, Subscriptions = subs, Sales = sales, Purchases = purchases, Courses = courses, Collected = subs * 0.9m, Net = subs + sales + courses - purchases };
        }).ToList());

    /// <summary>
    /// Each row's revenue equals count times price, for example 112 × 35,000 = 3,920,000, and the
    /// shares add up to 100. The ids 1 to 3 match the card ids on the expiring rows.
    /// </summary>
    public Task<IReadOnlyList<ByCardRow>> GetByCardAsync(StatsParams p, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ByCardRow>>(
        [
            new() { Card = new() { Id = 1, Name = "شهري", Price = 35_000m, Days = 30 }, Count = 112, SharePct = 62.9m, Revenue = 3_920_000m },
            new() { Card = new() { Id = 2, Name = "3 أشهر", Price = 90_000m, Days = 90 }, Count = 41, SharePct = 23m, Revenue = 3_690_000m },
            new() { Card = new() { Id = 3, Name = "سنوي", Price = 300_000m, Days = 365 }, Count = 16, SharePct = 9m, Revenue = 4_800_000m },
            new() { Card = new() { Id = 4, Name = "Personal training — premium", Price = 50_000m, Days = 30 }, Count = 9, SharePct = 5.1m, Revenue = 450_000m },
        ]);

    /// <summary>
    /// Outstanding equals DebtsOutstanding in the overview, and one debtor has a null phone, so
    /// that case reaches the UI.
    /// </summary>
    public Task<DebtStats> GetDebtsAsync(StatsParams p, CancellationToken ct = default) =>
        Task.FromResult(new DebtStats
        {
            Outstanding = 1_120_000m, DebtorsCount = 37,
            Top =
            [
                new() { Player = new() { Id = 11, Name = "مصطفى كريم عبد الحسين", Phone = "07701234567" }, Remaining = 150_000m, Since = "2026-09-02" },
                new() { Player = new() { Id = 12, Name = "علي حسين", Phone = "07801112233" }, Remaining = 95_000m, Since = "2026-10-11" },
                new() { Player = new() { Id = 13, Name = "Mohammed Al-Rubaie", Phone = "07505550101" }, Remaining = 60_000m, Since = "2026-10-20" },
                new() { Player = new() { Id = 14, Name = "حيدر سلام", Phone = null }, Remaining = 35_000m, Since = "2026-11-01" },
            ],
        });

    public Task<IReadOnlyList<StaffRow>> GetStaffAsync(StatsParams p, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<StaffRow>>(
        [
            new() { User = new() { Id = 7, Name = "حسن علي", Role = "admin" }, SubscriptionsCreated = 96, PlayersCreated = 31, CoursesCreated = 4, PaymentsCollected = 6_400_000m },
            new() { User = new() { Id = 8, Name = "كابتن أحمد", Role = "captain" }, SubscriptionsCreated = 82, PlayersCreated = 27, CoursesCreated = 11, PaymentsCollected = 5_400_000m },
        ]);

    public Task<ExpiringPage> GetExpiringAsync(int days, int page, int perPage, CancellationToken ct = default)
    {
        // GetLocalNow uses the clock's local time zone, so the date shifts with that zone.
        DateOnly today = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);
        string[] names = ["زينب محمد", "مرتضى عباس الموسوي", "Ali Kareem", "سجاد ناصر", "نور الهدى", "كرار حيدر", "أمير جاسم", "Yousif Saad", "حسين فاضل", "عمر خالد", "رضا علي", "باقر سامي"];
        // DaysLeft is i * days / 12 with integer division; with days 7, row 5 gets 35 / 12 = 2 and
        // row 11 gets 6. ExpiresAt is today plus that value.
        var all = names.Select((n, i) => new ExpiringRow
        {
            Player = new() { Id = 100 + i, Name = n, Phone = $"0770{1000000 + i * 7919}" },
            Card = new ExpiringCard { Id = 1 + i % 3, Name = (i % 3) switch { 0 => "شهري", 1 => "3 أشهر", _ => "سنوي" } },
            ExpiresAt = StatsDates.Text(today.AddDays(System.Math.Min(days, i * days / names.Length))),
            DaysLeft = System.Math.Min(days, i * days / names.Length),
            SubscriptionId = 500 + i,
            CardId = 1 + i % 3,
        }).ToList();
        // A page below 1 is treated as page 1, and the total is always the full count of 12
        // whatever page is asked for.
        return Task.FromResult(new ExpiringPage(all.Skip((System.Math.Max(1, page) - 1) * perPage).Take(perPage).ToList(), all.Count));
    }

    public Task RenewAsync(ExpiringRow row, CancellationToken ct = default)
    {
        // Only notifies subscribers. The row is not removed or changed, so a refetch lists it
        // again.
        Changed?.Invoke(this, System.EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the same few ASCII bytes, starting with a PDF header, whatever p is.
    /// </summary>
    public Task<byte[]> GetPdfAsync(StatsParams p, CancellationToken ct = default) =>
        Task.FromResult(System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%demo\n"));

    /// <summary>
    /// Nothing is cached here, so there is nothing to clear.
    /// </summary>
    public void Invalidate() { }
}
