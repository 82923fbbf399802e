/*
 * Tests pin down the statistics rules: percentage change between periods, preset and previous date
 * windows, automatic chart granularity, local dates from timestamps, and how legacy subscriptions
 * are counted into overview and per-card figures. Each test builds its inputs inline and calls
 * StatsDates and LegacyStats directly.
 */
using ElmeRo.Core.Overview;
using ElmeRo.Core.Statistics;

namespace ElmeRo.Core.Tests.Statistics;

public class StatsRulesTests
{
    private static DateOnly D(string s) => StatsDates.Parse(s);

    /// <summary>
    /// Values are strings because decimal cannot be an attribute argument. Here 50 against -100
    /// gives 150.0, so the change is measured against the size of the previous value; 1 against 3
    /// is -66.67, shown as -66.7; a zero base gives null unless both are zero.
    /// </summary>
    [Theory]
    [InlineData("115", "100", "15.0")]
    [InlineData("50", "-100", "150.0")]
    [InlineData("1", "3", "-66.7")]
    [InlineData("0", "0", "0")]
    [InlineData("5", "0", null)]
    [InlineData(null, "3", null)]
    public void The_delta_is_a_percentage_with_one_decimal_rounded_half_up(string? current, string? previous, string? delta)
        => Assert.Equal(delta is null ? null : decimal.Parse(delta),
            StatsDates.DeltaPct(current is null ? null : decimal.Parse(current), previous is null ? null : decimal.Parse(previous)));

    [Fact]
    public void Presets_and_the_previous_window_are_local_calendar_ranges()
    {
        var today = D("2026-03-15");

        Assert.Equal(new DateRange(D("2026-02-01"), D("2026-02-28")), StatsDates.PresetRange(PresetKey.LastMonth, today));
        Assert.Equal(new DateRange(D("2026-01-01"), today), StatsDates.PresetRange(PresetKey.Year, today));
        // 2026-01-01 to 02-14 is 45 days counting both ends and stays daily; one more day switches
        // to weekly.
        Assert.Equal(Granularity.Day, StatsDates.AutoGranularity(new DateRange(D("2026-01-01"), D("2026-02-14"))));   // 45 days
        Assert.Equal(Granularity.Week, StatsDates.AutoGranularity(new DateRange(D("2026-01-01"), D("2026-02-15"))));
        // 2024-01-01 to 2025-01-01 is 367 days inclusive, 2024 being a leap year; given reversed,
        // it still gets monthly.
        Assert.Equal(Granularity.Month, StatsDates.ToParams(new StatsFilters(PresetKey.Custom,
            new DateRange(D("2025-01-01"), D("2024-01-01")), GroupBy.Auto, false)).Granularity);                      // 367 days, reversed
        Assert.Equal(new DateRange(D("2026-03-01"), D("2026-03-07")), StatsDates.PreviousRange(new DateRange(D("2026-03-08"), D("2026-03-14"))));
        Assert.Equal("2026-03-15", StatsDates.DateOf("2026-03-15 23:59:59"));
        // 22:30 UTC plus three hours is 01:30 on the next day.
        Assert.Equal("2026-03-16", StatsDates.DateOf("2026-03-15T22:30:00Z", TimeZoneInfo.CreateCustomTimeZone("AST", TimeSpan.FromHours(3), "AST", "AST")));
    }

    private static LegacySubscription Sub(int id, int player, string start, string end, string? created = null, int card = 1) => new()
    {
        Id = id, PlayerId = player, CardId = card, StartDate = start, ExpairDate = end,
        Card = new LegacyCard { Id = card, Name = "c" + card, Price = 100 * card, Days = 30 },
        Player = new LegacyPerson { Id = player, Name = "p" + player, CreatedAt = created },
    };

    [Fact]
    public void Legacy_counts_tell_new_subscriptions_from_renewals_and_lost_players()
    {
        // Only the February range counts, so sub 1 is left out; sub 4 is the one new subscription
        // and subs 2 and 3 are the two renewals.
        LegacySubscription[] subs =
        [
            Sub(1, 1, "2026-01-01", "2026-01-31", "2026-01-01"),
            Sub(2, 1, "2026-02-01", "2026-02-28", "2026-01-01"),   // the player's second: a renewal
            Sub(3, 2, "2026-02-20", "2026-03-19", "2026-02-01"),   // first, but 19 days after joining
            Sub(4, 3, "2026-02-03", "2026-02-10", "2026-02-02", 2), // first, lapsed with no cover
        ];
        var ds = new LegacyDataset
        {
            Range = new DateRange(D("2026-02-01"), D("2026-02-28")), Subscriptions = subs, Counts = (5, 2, 1),
            Money = new LegacyMoney(),
        };

        var overview = LegacyStats.Overview(ds, expiring7: 3, debtsOutstanding: 0m);

        Assert.Equal((1, 2), (overview.Subscriptions.New, overview.Subscriptions.Renewals));
        Assert.Equal((2, 3, true), (overview.Players.NeverSubscribed, overview.Players.Expiring7d, overview.Estimated));
        // Sub 4 ended on 02-10 with nothing after it, so it is lost; sub 2 ends on the given day
        // and is not.
        Assert.Equal(1, LegacyStats.LostIn(subs, ds.Range, "2026-02-28"));   // one ending today may still renew
        var cards = LegacyStats.ByCard(ds);
        // Card 1 has subs 2 and 3 at 100 each, card 2 has sub 4 at 200: shares of 2/3 and 1/3,
        // revenue 200 each.
        Assert.Equal([(1, 2, 66.7m, 200m), (2, 1, 33.3m, 200m)], cards.Select(c => (c.Card.Id, c.Count, c.SharePct, c.Revenue ?? 0)));
    }
}
