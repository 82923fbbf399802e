/*
 * Computes dashboard statistics from subscription, player, money and debt records whose dates
 * arrive as strings: a period summary, per-bucket series, revenue by card, a debt summary and a
 * list of expiring subscriptions. Dates are cut to day strings through StatsDates and compared by
 * ordinal string order. RenewalIds sorts subscriptions into renewals and new ones, and both
 * Overview and SubscriptionsSeries use it. The money figures appear only when the dataset carries
 * a LegacyMoney part, and otherwise the revenue fields stay null or empty.
 */
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.Statistics;

/// <summary>
/// Деталь подписки для устаревших считалок: даты приходят строками.
/// </summary>
public sealed class LegacySubscription
{
    public int Id { get; set; }
    public int? PlayerId { get; set; }
    public int? CardId { get; set; }
    public string? StartDate { get; set; }
    /// <summary>
    /// EndOf reads the end date from this field, so a subscription without it never covers a day,
    /// never counts as lost and never appears in Expiring.
    /// </summary>
    public string? ExpairDate { get; set; }
    public string? CreatedAt { get; set; }
    public LegacyCard? Card { get; set; }
    public LegacyPerson? Player { get; set; }
}

/// <summary>
/// Строчка оборота деньгам для устаревших считалок — только дата и сумма, без
/// остальных полей строки. Суммы у строк бывают пустыми — тогда считается ноль.
/// </summary>
public sealed class LegacyMoneyRow
{
    public int Id { get; set; }
    public decimal? Price { get; set; }
    public string? CreatedAt { get; set; }
}

/// <summary>
/// Строчка долгов для устаревшей считалки по долгам.
/// </summary>
public sealed class LegacyDebt
{
    public int Id { get; set; }
    public decimal? Price { get; set; }
    public decimal? TotalPrice { get; set; }
    public int? PlayerId { get; set; }
    public string? CreatedAt { get; set; }
    public LegacyPerson? Player { get; set; }
}

/// <summary>
/// Данные устаревшей сводки.
/// </summary>
public sealed class LegacyDataset
{
    public required DateRange Range { get; init; }
    public DateRange? Previous { get; init; }
    /// <summary>
    /// Defaults to an empty list, so every calculation still runs when no subscriptions are
    /// supplied.
    /// </summary>
    public IReadOnlyList<LegacySubscription> Subscriptions { get; init; } = Array.Empty<LegacySubscription>();
    public IReadOnlyList<LegacyPerson> Players { get; init; } = Array.Empty<LegacyPerson>();
    /// <summary>(total, active, expired) для всего набора.</summary>
    public (int Total, int Active, int Expired) Counts { get; init; }
    /// <summary>
    /// When null, Overview leaves Revenue unset, SubscriptionsSeries and ByCard give null revenue,
    /// and RevenueSeries returns an empty list.
    /// </summary>
    public LegacyMoney? Money { get; init; }
    /// <summary>Был ли набор усечён ограничением размера.</summary>
    public bool Truncated { get; init; }
}

/// <summary>
/// Денежная часть устаревшей сводки; null — блока revenue нет.
/// </summary>
public sealed class LegacyMoney
{
    public FinanceTotals? Totals { get; init; }
    /// <summary>
    /// Used only when the dataset also has a Previous range.
    /// </summary>
    public FinanceTotals? PreviousTotals { get; init; }
    /// <summary>
    /// These row lists are summed per bucket by SumInRange in RevenueSeries.
    /// </summary>
    public IReadOnlyList<LegacyMoneyRow> Sales { get; init; } = Array.Empty<LegacyMoneyRow>();
    public IReadOnlyList<LegacyMoneyRow> Purchases { get; init; } = Array.Empty<LegacyMoneyRow>();
    public IReadOnlyList<LegacyMoneyRow> Courses { get; init; } = Array.Empty<LegacyMoneyRow>();
}

/// <summary>
/// Устаревшие считалки дашборда: сводка, динамика, доход по картам, долги,
/// истекающие подписки.
/// </summary>
public static class LegacyStats
{
    /// <summary>Дата старта/конца подписки — обрезанная до даты строка из полей legacy-записи.</summary>
    private static string? StartOf(LegacySubscription s) => StatsDates.DateOf(s.StartDate);
    /// <summary>
    /// Both helpers return null when the stored string is missing, and callers treat null as "no
    /// date".
    /// </summary>
    private static string? EndOf(LegacySubscription s) => StatsDates.DateOf(s.ExpairDate);

    // Лексикографическое сравнение строк дат.
    private static int Cmp(string a, string b) => string.CompareOrdinal(a, b);

    /// <summary>
    /// Both ends count as covered because the comparisons are &lt;= and &gt;=, and a subscription
    /// lacking either date covers nothing.
    /// </summary>
    public static bool CoversDay(LegacySubscription s, string day)
    {
        var start = StartOf(s);
        var end = EndOf(s);
        return start != null && end != null && Cmp(start, day) <= 0 && Cmp(end, day) >= 0;
    }

    /// <summary>
    /// Sorts each player's subscriptions by start date and then Id. Every one after the first is a
    /// renewal, and the first counts too when it starts more than 7 days after the player was
    /// created. Example: created on day 0 and first start on day 10 gives 10 &gt; 7, so it is a
    /// renewal, while a start on day 7 is not.
    /// </summary>
    public static HashSet<int> RenewalIds(IEnumerable<LegacySubscription> subs)
    {
        var ids = new HashSet<int>();
        // Subscriptions with no player or no start date are never renewals.
        var withPlayer = subs
            .Where(s => s.PlayerId != null && StartOf(s) != null)
            .GroupBy(s => s.PlayerId!.Value);
        foreach (var person in withPlayer)
        {
            var ordered = person
                .OrderBy(s => StartOf(s), StringComparer.Ordinal)
                .ThenBy(s => s.Id)
                .ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                var current = ordered[i];
                // With no player creation date there is no gap, so that player's first
                // subscription stays new.
                var created = StatsDates.DateOf(current.Player?.CreatedAt);
                bool gap = created != null &&
                           StatsDates.Parse(StartOf(current)!).DayNumber - StatsDates.Parse(created).DayNumber > 7;
                if (i > 0 || gap) ids.Add(current.Id);
            }
        }
        return ids;
    }

    public static List<LegacySubscription> StartedIn(IEnumerable<LegacySubscription> subs, DateRange r)
        => subs.Where(s => StatsDates.InRange(StartOf(s), r)).ToList();

    /// <summary>Цена карты подписки; без карты — ноль.</summary>
    private static decimal CardPrice(LegacySubscription s) => s.Card?.Price ?? 0m;

    /// <summary>
    /// Takes only the first row's Total, with null or an empty list giving 0.
    /// </summary>
    private static decimal First(List<SumRow>? rows) => rows is { Count: > 0 } ? (rows[0].Total ?? 0m) : 0m;

    /// <summary>
    /// Counts distinct players, not subscriptions, so two overlapping subscriptions of one player
    /// give 1.
    /// </summary>
    public static int ActiveOn(IEnumerable<LegacySubscription> subs, string day) =>
        subs.Where(s => s.PlayerId != null && CoversDay(s, day)).Select(s => s.PlayerId!.Value).Distinct().Count();

    /// <summary>
    /// A player is lost when a subscription ends inside r and before today, and no other
    /// subscription of that player covers the next day. Each player counts at most once, because of
    /// the set.
    /// </summary>
    public static int LostIn(IEnumerable<LegacySubscription> subs, DateRange r, string today)
    {
        var lost = new HashSet<int>();
        foreach (var person in subs.Where(s => s.PlayerId != null).GroupBy(s => s.PlayerId!.Value))
        {
            var all = person.ToList();
            foreach (var s in all)
            {
                var end = EndOf(s);
                // Endings on or after today are skipped because a renewal may still follow.
                if (end == null || !StatsDates.InRange(end, r) || Cmp(end, today) >= 0) continue;
                // есть ли покрытие в день после окончания
                string next = StatsDates.Text(StatsDates.Parse(end).AddDays(1));
                if (!all.Any(o => !ReferenceEquals(o, s) && CoversDay(o, next))) lost.Add(person.Key);
            }
        }
        return lost.Count;
    }

    /// <summary>
    /// Net adds subscriptions, sales and courses and subtracts purchases. Example: 100 + 50 + 20 −
    /// 30 = 140. A null totals object gives all zeros.
    /// </summary>
    public static RevenueBlock Revenue(FinanceTotals? totals, decimal debtsOutstanding)
    {
        decimal s = totals?.Subscription ?? 0m;
        decimal sl = First(totals?.Sales), p = First(totals?.Purchase), c = First(totals?.Course);
        return new RevenueBlock
        {
            Subscriptions = s, Sales = sl, Purchases = p, Courses = c,
            Net = s + sl + c - p,
            DebtsOutstanding = debtsOutstanding,
        };
    }

    /// <summary>
    /// Player counts come precomputed from ds.Counts, while new players, new subscriptions and
    /// renewals are recounted from the records for the current and previous ranges. Estimated is
    /// always set true here.
    /// </summary>
    public static StatsOverview Overview(LegacyDataset ds, int expiring7, decimal debtsOutstanding)
    {
        // Computed once over the full set so that a subscription's renewal status does not depend
        // on which range is being counted.
        var renewals = RenewalIds(ds.Subscriptions);
        (int NewPlayers, int NewSubscriptions, int Renewals) BlockFor(DateRange r)
        {
            var inR = StartedIn(ds.Subscriptions, r);
            int renew = inR.Count(s => renewals.Contains(s.Id));
            return (
                ds.Players.Count(p => StatsDates.InRange(StatsDates.DateOf(p.CreatedAt), r)),
                inR.Count - renew,
                renew);
        }
        var (total, active, expired) = ds.Counts;
        var cur = BlockFor(ds.Range);
        // Clamped at zero. Example: total 10, active 6, expired 3 gives 1, but counts summing
        // above total give 0 instead of a negative value.
        var neverSubscribed = Math.Max(0, total - active - expired);

        var result = new StatsOverview
        {
            Players = new PlayersBlock { Total = total, Active = active, Expired = expired, NeverSubscribed = neverSubscribed, New = cur.NewPlayers, Expiring7d = expiring7 },
            Subscriptions = new SubscriptionsBlock { New = cur.NewSubscriptions, Renewals = cur.Renewals, Active = active },
            Estimated = true,
        };
        if (ds.Money != null)
            result.Revenue = Revenue(ds.Money.Totals, debtsOutstanding);

        if (ds.Previous is { } prev)
        {
            // The previous period reuses the same renewal set and players list.
            var p = BlockFor(prev);
            result.Previous = new PreviousBlocks
            {
                Players = new PreviousPlayers { New = p.NewPlayers },
                Subscriptions = new PreviousSubscriptions { New = p.NewSubscriptions, Renewals = p.Renewals },
            };
            if (ds.Money?.PreviousTotals is { } pt)
            {
                // The previous revenue ignores debts, so it is given 0, and DebtsOutstanding is
                // not copied.
                var rev = Revenue(pt, 0m);
                result.Previous.Revenue = new PreviousRevenue
                {
                    Subscriptions = rev.Subscriptions, Sales = rev.Sales, Purchases = rev.Purchases,
                    Courses = rev.Courses, Net = rev.Net };
            }
        }
        return result;
    }

    public static List<PlayersPoint> PlayersSeries(LegacyDataset ds, Granularity g, string today)
    {
        return StatsDates.BucketRanges(ds.Range, g).Select(b =>
        {
            // For a bucket ending after today, activity is measured on today rather than on a
            // future day.
            var anchor = Cmp(b.Item2.ToText, today) > 0 ? today : b.Item2.ToText;
            // Buckets that start after today report 0 active.
            int active = Cmp(b.Item2.FromText, today) > 0 ? 0 : ActiveOn(ds.Subscriptions, anchor);
            return new PlayersPoint
            {
                Bucket = b.Item1,
                New = ds.Players.Count(p => StatsDates.InRange(StatsDates.DateOf(p.CreatedAt), b.Item2)),
                Active = active,
                Expired = LostIn(ds.Subscriptions, b.Item2, today),
            };
        }).ToList();
    }

    public static List<SubscriptionsPoint> SubscriptionsSeries(LegacyDataset ds, Granularity g)
    {
        // Computed once outside the bucket loop and shared by all buckets.
        var renewals = RenewalIds(ds.Subscriptions);
        return StatsDates.BucketRanges(ds.Range, g).Select(b =>
        {
            var inRange = StartedIn(ds.Subscriptions, b.Item2);
            int renew = inRange.Count(s => renewals.Contains(s.Id));
            return new SubscriptionsPoint
            {
                Bucket = b.Item1,
                New = inRange.Count - renew,
                Renewals = renew,
                Revenue = ds.Money == null ? null : inRange.Sum(CardPrice),
            };
        }).ToList();
    }

    /// <summary>
    /// Per bucket, subscription revenue is card prices of subscriptions started in it, and the
    /// other three figures are money rows dated in it. Net follows the same formula as Revenue.
    /// </summary>
    public static List<RevenuePoint> RevenueSeries(LegacyDataset ds, Granularity g)
    {
        var money = ds.Money;
        if (money == null) return new List<RevenuePoint>();
        return StatsDates.BucketRanges(ds.Range, g).Select(b =>
        {
            decimal subs = StartedIn(ds.Subscriptions, b.Item2).Sum(CardPrice);
            decimal sales = SumInRange(money.Sales, b.Item2), purchases = SumInRange(money.Purchases, b.Item2), courses = SumInRange(money.Courses, b.Item2);
            return new RevenuePoint { Bucket = b.Item1, Subscriptions = subs, Sales = sales, Purchases = purchases, Courses = courses, Net = subs + sales + courses - purchases };
        }).ToList();
    }

    /// <summary>
    /// Rows whose date is missing or outside r are skipped, and a null price adds 0.
    /// </summary>
    internal static decimal SumInRange(IEnumerable<LegacyMoneyRow> rows, DateRange r)
        => rows.Where(x => StatsDates.InRange(StatsDates.DateOf(x.CreatedAt), r)).Sum(x => x.Price ?? 0m);

    /// <summary>
    /// Groups subscriptions started in the range by card id, falling back to the card's own Id and
    /// then 0. The card details come from the first subscription of each group. OrderByDescending
    /// is stable, so cards with equal counts keep first-seen order.
    /// </summary>
    public static List<ByCardRow> ByCard(LegacyDataset ds)
    {
        var picked = StartedIn(ds.Subscriptions, ds.Range);
        // The floor of 1 guards the division below.
        int all = Math.Max(1, picked.Count);
        var groups = new Dictionary<int, (LegacyCard? Card, int Count)>();
        var order = new List<int>();
        foreach (var s in picked)
        {
            int id = s.CardId ?? s.Card?.Id ?? 0;
            if (!groups.TryGetValue(id, out var g)) { g = (s.Card, 0); order.Add(id); }
            groups[id] = (g.Card, g.Count + 1);
        }
        return order.Select(id =>
        {
            var (card, count) = groups[id];
            decimal? price = card?.Price;
            return new ByCardRow
            {
                Card = new CardRef { Id = id, Name = card?.Name, Price = price, Days = card?.Days is { } d ? (int)d : (int?)null },
                Count = count,
                SharePct = StatsDates.JsRound((decimal)count * 1000 / all) / 10,
                Revenue = ds.Money == null ? null : (price ?? 0m) * count,
            };
        }).OrderByDescending(r => r.Count).ToList();
    }

    /// <summary>
    /// Only debts with a positive Price are kept, so null and zero prices drop out. Totals are
    /// summed per player, keeping the earliest dated row as Since. Top sorts by total descending,
    /// stable on ties, and keeps top entries.
    /// </summary>
    public static DebtStats DebtStats(IEnumerable<LegacyDebt> debts, int top = 10)
    {
        var data = debts.Where(d => d.Price > 0).ToList();
        var byPlayer = new Dictionary<int, (LegacyPerson Player, decimal Total, string? Since)>();
        var order = new List<int>();
        foreach (var d in data)
        {
            int id = d.PlayerId ?? d.Player?.Id ?? 0;
            if (!byPlayer.TryGetValue(id, out var row))
            {
                // Without a loaded player, a bare person with just the Id stands in, so Name and
                // Phone come out null.
                row = (d.Player ?? new LegacyPerson { Id = id }, 0m, null);
                order.Add(id);
            }
            string? date = StatsDates.DateOf(d.CreatedAt);
            // Keeps the smaller date, and a row without a date leaves Since unchanged.
            string? since = date != null && (row.Since == null || Cmp(date, row.Since) < 0) ? date : row.Since;
            byPlayer[id] = (row.Player, row.Total + (d.Price ?? 0m), since);
        }
        return new DebtStats
        {
            Outstanding = data.Sum(d => d.Price ?? 0m),
            DebtorsCount = byPlayer.Count,
            Top = order.OrderByDescending(id => byPlayer[id].Total).Take(top).Select(id => new DebtorRow
            {
                Player = new PersonRef { Id = id, Name = byPlayer[id].Player.Name, Phone = byPlayer[id].Player.Phone },
                Remaining = byPlayer[id].Total,
                Since = byPlayer[id].Since,
            }).ToList(),
        };
    }

    /// <summary>
    /// Keeps each player's subscription with the latest end date, with equal ends going to the
    /// larger Id. It then returns those ending between today and today plus days, inclusive, that
    /// have started by today, ordered by end date and then Id.
    /// </summary>
    public static List<ExpiringRow> Expiring(IEnumerable<LegacySubscription> subs, string today, int days)
    {
        // по одной подписке на игрока, самая поздняя окончанием.
        var latest = new Dictionary<int, LegacySubscription>();
        foreach (var s in subs)
        {
            if (s.PlayerId == null || EndOf(s) == null) continue;
            int id = s.PlayerId.Value;
            if (!latest.TryGetValue(id, out var cur)) { latest[id] = s; continue; }
            int cmp = Cmp(EndOf(s)!, EndOf(cur)!);
            if (cmp > 0 || (cmp == 0 && s.Id > cur.Id)) latest[id] = s;
        }
        var t = StatsDates.Parse(today);
        // Example: days = 7 makes the limit seven days after today, and a subscription ending
        // exactly on it is included.
        string limit = StatsDates.Text(t.AddDays(days));
        return latest.Values
            .Where(s =>
            {
                var end = EndOf(s)!;
                return Cmp(end, today) >= 0 && Cmp(end, limit) <= 0 && Cmp(StartOf(s) ?? "", today) <= 0;
            })
            .OrderBy(s => EndOf(s), StringComparer.Ordinal).ThenBy(s => s.Id)
            .Select(s => new ExpiringRow
            {
                Player = new PersonRef { Id = s.PlayerId!.Value, Name = s.Player?.Name, Phone = s.Player?.Phone },
                Card = s.Card != null ? new ExpiringCard { Id = s.Card.Id, Name = s.Card.Name }
                     : s.CardId is { } cid ? new ExpiringCard { Id = cid } : null,
                ExpiresAt = EndOf(s)!,
                DaysLeft = StatsDates.Parse(EndOf(s)!).DayNumber - t.DayNumber,
                Phone = s.Player?.Phone,
                SubscriptionId = s.Id,
                CardId = s.CardId ?? s.Card?.Id,
            })
            .ToList();
    }
}
