namespace ElmeRo.Core.Finance;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

/// <summary>Core of the Cash page: income and expenses with operation counts,
/// collected count, debts block and top debtors.</summary>
public sealed record CashSummary(
    DateRange Range,
    decimal Subscriptions,
    decimal Sales,
    decimal Courses,
    decimal Purchases,
    int SubscriptionsCount,
    int SalesCount,
    int CoursesCount,
    int PurchasesCount,
    SumCount Collected,
    DebtsBlock Debts,
    IReadOnlyList<TopDebtor> TopDebtors,
    decimal? NetOverride = null)
{
    /// <summary>Income = subscriptions + sales + courses.</summary>
    public decimal Income => Subscriptions + Sales + Courses;

    /// <summary>Expenses = purchases.</summary>
    public decimal Expenses => Purchases;

    /// <summary>Net: net_override when present (non-empty <c>net</c>), else income − expenses.</summary>
    public decimal Net => NetOverride ?? (Income - Expenses);
}

/// <summary>Legacy/v2 → <see cref="CashSummary"/>.</summary>
public static class CashSummaryMath
{
    /// <summary>Top debtors shown on the Cash page.</summary>
    public const int TopDebtorsLimit = 5;

    /// <summary><paramref name="value"/>'s date part inside <paramref name="range"/> (closed).</summary>
    static bool InRange(string? value, DateRange range)
    {
        // Only a full yyyy-MM-dd date passes; the ordinal comparison against the range's text
        // bounds works because that format sorts the same as the calendar.
        var d = DebtMath.DateOnly(value);
        return d.Length == 10
            && string.CompareOrdinal(d, range.FromText) >= 0
            && string.CompareOrdinal(d, range.ToText) <= 0;
    }

    /// <summary>Top debtors: ranked by remaining desc, then Player.Id asc; number of debtors with remaining &gt; 0.</summary>
    public static (IReadOnlyList<TopDebtor> Top, int Count) TopDebtors(
        IEnumerable<Debt> debts, int limit = TopDebtorsLimit)
    {
        var agg = new Dictionary<int, TopDebtor>();
        foreach (var d in debts)
        {
            // Paid-off and overpaid debts add nothing to the ranking or to the debtor count.
            var remaining = DebtMath.Remaining(d);
            if (remaining <= 0) continue;
            var player = d.Player;
            // A debt with no player and no PlayerId is grouped under id 0.
            int playerId = player?.Id ?? d.PlayerId ?? 0;
            // The first debt seen for a player supplies the Player shown; later debts only add to
            // the sums.
            var existing = agg.TryGetValue(playerId, out var acc)
                ? acc
                : new TopDebtor(player ?? new PlayerRef { Id = playerId, Name = "#" + playerId.ToString(CultureInfo.InvariantCulture) }, 0m, 0);
            agg[playerId] = existing with
            {
                Remaining = existing.Remaining + remaining,
                Debts = existing.Debts + 1,
            };
        }
        // Ties on remaining are ordered by Player.Id so the top list comes out the same every
        // time.
        var ranked = agg.Values
            .OrderByDescending(x => x.Remaining)
            .ThenBy(x => x.Player.Id).ToList();
        // Count is every debtor with remaining > 0, not only the ones kept within the limit.
        return (ranked.Take(limit).ToList(), ranked.Count);
    }

    /// <summary>Legacy dashboard finance (totals per kind, hand-paid list, raw debts)
    /// over <paramref name="range"/> → <see cref="CashSummary"/>.</summary>
    /// <param name="totals">v1 <c>finance</c> totals (full account, never range-filtered).</param>
    /// <param name="debts">Account-global debts (never range-filtered); null = none.</param>
    public static CashSummary FromLegacy(
        FinanceTotals? totals, IReadOnlyList<Debt>? debts, DateRange range)
    {
        // Only the first row of each totals list is read; a missing or empty list counts as zero.
        var sales = RowOf(totals?.Sales);
        var courses = RowOf(totals?.Course);
        var purchases = RowOf(totals?.Purchase);

        SumCount? collected = null;
        DebtsBlock? block = null;
        IReadOnlyList<TopDebtor>? top = null;
        // With null debts, Collected, Debts and TopDebtors stay null, unlike FromV2, which always
        // fills them.
        if (debts != null)
        {
            // Collected = hand-paid rows with pay.created_at in range; sum/count.
            var collectedRows = DebtMath.Flatten(debts)
                .Where(p => InRange(p.Pay.CreatedAt, range)).ToList();
            // A hand-paid row with no price adds 0 to the sum but still counts.
            collected = new SumCount(
                collectedRows.Sum(p => p.Pay.Price ?? 0m),
                collectedRows.Count);
            // Opened = debts with created_at in range, by debt.created_at; sum of total, count.
            var openedRows = debts.Where(d => InRange(d.CreatedAt, range)).ToList();
            // Outstanding and debtors are account-global; only opened is range-filtered.
            var opened = TopDebtors(debts);
            // Outstanding sums DebtMath.Remaining over all debts, while the debtor count skips
            // debts with remaining <= 0.
            block = new DebtsBlock(
                debts.Sum(DebtMath.Remaining),
                opened.Count,
                new SumCount(openedRows.Sum(DebtMath.Total), openedRows.Count));
            top = opened.Top;
        }
        // The legacy totals give no subscription count, so it is always 0. Net is left to be
        // worked out as income − expenses.
        return new CashSummary(
            range,
            totals?.Subscription ?? 0m, sales?.Total ?? 0m, courses?.Total ?? 0m, purchases?.Total ?? 0m,
            0, sales?.Count ?? 0, courses?.Count ?? 0, purchases?.Count ?? 0,
            collected, block, top);
    }

    /// <summary>v2 finance summary → <see cref="CashSummary"/>
    /// for the page's active <paramref name="range"/>.</summary>
    public static CashSummary FromV2(V2FinanceSummary? s, DateRange range) => new(
        range,
        s?.Subscriptions?.Total ?? 0m, s?.Sales?.Total ?? 0m, s?.Courses?.Total ?? 0m, s?.Purchases?.Total ?? 0m,
        s?.Subscriptions?.Count ?? 0, s?.Sales?.Count ?? 0, s?.Courses?.Count ?? 0, s?.Purchases?.Count ?? 0,
        new SumCount(s?.Collected?.Total ?? 0m, s?.Collected?.Count ?? 0),
        new DebtsBlock(s?.Debts?.Outstanding ?? 0m, s?.Debts?.DebtorsCount ?? 0,
            new SumCount(s?.Debts?.OpenedTotal ?? 0m, s?.Debts?.OpenedCount ?? 0)),
        (s?.Debts?.Top ?? [])
            .Take(TopDebtorsLimit)
            .Select(r => new TopDebtor(r.Player ?? new PlayerRef(), r.Remaining ?? 0m, r.DebtsCount ?? 0))
            .ToList(),
        s?.Net);

    /// <summary><paramref name="part"/> as a 0..100 percentage of <paramref name="whole"/>
    /// (0 when <paramref name="whole"/> is 0).</summary>
    public static int PercentOf(decimal part, decimal whole) =>
        whole > 0m ? (int)Math.Round(Math.Max(0m, part) / whole * 100m, MidpointRounding.AwayFromZero) : 0;

    /// <summary>
    /// Returns the first row only when the list has at least one entry.
    /// </summary>
    internal static SumRow? RowOf(List<SumRow>? rows) => rows is { Count: > 0 } ? rows[0] : null;
}
