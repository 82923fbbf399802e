using ElmeRo.Core.Localization;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Statistics;

namespace ElmeRo.Core.ViewModels.Statistics;

/// <summary>Pure statistics presentation — shaping the wire data into render-ready charts, tables and debtor lists.
/// This file only turns already-fetched rows (+ a <see cref="ElmeRo.Core.Statistics.Granularity"/> and a
/// <see cref="ElmeRo.Core.Localization.ILocalizer"/>) into the strings/lists the UI binds, so every formatting and
/// empty-state decision sits in one testable place. Numeric metrics stay on <see cref="ElmeRo.Core.Overview.Formatters"/> (the
/// general-currency kyat path) and percentages on <see cref="KpiViewModel.FormatPct"/>.</summary>
public static class StatsPresenter
{
    /// <summary>
    /// A null list gives an empty list, never null, so sparkline bindings need no null check; each
    /// decimal is cast to double for drawing.
    /// </summary>
    public static IReadOnlyList<double> Spark<T>(IReadOnlyList<T>? rows, Func<T, decimal> f)
        => rows is null ? new List<double>() : rows.Select(r => (double)f(r)).ToList();

    /* ---- charts: a Chart contract (Labels/Series) ---- */

    /// <summary>Per-bucket labels for a series, shown at the current <see cref="Granularity"/>'s resolution.</summary>
    private static IReadOnlyList<string> Labels<T>(IReadOnlyList<T> rows, Func<T, string> bucket, Granularity g)
        => rows.Select(r => StatsDates.BucketLabel(bucket(r), g)).ToList();

    /// <summary>
    /// Expects one row per bucket; the three series are stacked in the order new, active, expired,
    /// and an empty or null list gives the empty chart.
    /// </summary>
    public static ChartData PlayersChart(IReadOnlyList<PlayersPoint> rows, Granularity g, ILocalizer loc)
        => rows is { Count: > 0 }
            ? new ChartData(ChartKind.StackedArea, Labels(rows, r => r.Bucket, g), new[] {
                new ChartSeries("new", loc["Stats_Series_new"], rows.Select(r => (double)r.New).ToList(), "Accent.Brand", false),
                new ChartSeries("active", loc["Stats_Series_active"], rows.Select(r => (double)r.Active).ToList(), "Accent.Teal", false),
                // red = expired; blue stays reserved for "new"
                new ChartSeries("expired", loc["Stats_Series_expired"], rows.Select(r => (double)r.Expired).ToList(), "Accent.Red", false),
            })
            : ChartData.Empty;

    /// <summary>
    /// An empty or null list gives ChartData.Empty, just as for the players chart.
    /// </summary>
    public static ChartData SubscriptionsChart(IReadOnlyList<SubscriptionsPoint> rows, Granularity g, ILocalizer loc)
        // a bucket's subscriptions come in as the two kinds (created, renewed) stacked into one column
        => rows is { Count: > 0 }
            ? new ChartData(ChartKind.StackedColumns, Labels(rows, r => r.Bucket, g), new[] {
                new ChartSeries("new", loc["Stats_Series_newSubscriptions"], rows.Select(r => (double)r.New).ToList(), "Accent.Brand", false),
                new ChartSeries("renewals", loc["Stats_Series_renewals"], rows.Select(r => (double)r.Renewals).ToList(), "Accent.Indigo", false),
            })
            : ChartData.Empty;

    public static ChartData RevenueChart(IReadOnlyList<RevenuePoint> rows, Granularity g, ILocalizer loc)
    {
        // A null or empty list gives ChartData.Empty, so the UI shows its empty state and no chart
        // with zero buckets is built.
        if (rows is not { Count: > 0 }) return ChartData.Empty;
        // The four revenue kinds come first in a fixed order; together with the keys, that order
        // decides the legend and the colour of each line.
        var series = new List<ChartSeries>
        {
            new("subscriptions", loc["Stats_Series_subscriptions"], rows.Select(r => (double)r.Subscriptions).ToList(), "Accent.Brand", false),
            new("sales", loc["Stats_Series_sales"], rows.Select(r => (double)r.Sales).ToList(), "Accent.Teal", false),
            new("purchases", loc["Stats_Series_purchases"], rows.Select(r => (double)r.Purchases).ToList(), "Accent.Grape", false),
            new("courses", loc["Stats_Series_courses"], rows.Select(r => (double)r.Courses).ToList(), "Accent.Yellow", false),
        };
        // once a referenced currency's rate drifts (Collected ≠ the kyat figure above)
        if (rows.Any(r => r.Collected != r.Subscriptions)) series.Add(new ChartSeries("collected", loc["Stats_Series_collected"], rows.Select(r => (double)(r.Collected ?? 0m)).ToList(), "Accent.Cyan", true));
        // Net is always added last, after the optional collected line, so it draws on top and
        // keeps its place whatever the currency drift does.
        series.Add(new ChartSeries("net", loc["Stats_Series_net"], rows.Select(r => (double)r.Net).ToList(), "Accent.Green", false));
        // All series share one label list built from the same rows, so every series has exactly
        // one value per bucket.
        return new ChartData(ChartKind.Lines, Labels(rows, r => r.Bucket, g), series, true);
    }

    /* ---- cards: the share table rows ---- */

    /// <summary>The "plans vs cards" rows, most-sold first, with the colored dot the Donut and this legend share.</summary>
    public static IReadOnlyList<CardShareRow> CardRows(IReadOnlyList<ByCardRow>? rows, bool money, ILocalizer loc)
        => (rows ?? Array.Empty<ByCardRow>()).Where(r => r.Count > 0).OrderByDescending(r => r.Count).Select((r, i) => new CardShareRow(
            r.Card.Id,
            string.IsNullOrWhiteSpace(r.Card.Name) ? loc.Format("Stats_CardFallback", r.Card.Id) : r.Card.Name,
            r.Count,
            Formatters.Number(r.Count),                                  // count
            KpiViewModel.FormatPct(r.SharePct),                          // share of all subscriptions
            money ? (r.Revenue.HasValue ? Formatters.Money(r.Revenue, loc) : loc["Dash"]) : "", // blank for non-financers
            SeriesColors.Donut[i % SeriesColors.Donut.Count],            // the dot — also the Donut slice's color
            r.Count))                                                    // the slice's value
            .ToList();

    /// <summary>The debtors table — a dash for a missing name.</summary>
    public static IReadOnlyList<DebtorItem> Debtors(DebtStats? d, ILocalizer loc)
        => (d?.Top ?? new List<DebtorRow>()).Select((t, i) => new DebtorItem(
            i + 1,
            string.IsNullOrWhiteSpace(t.Player.Name) ? loc["Dash"] : t.Player.Name,
            t.Player.Phone,
            Formatters.Money(t.Remaining, loc)))
            .ToList();

    /// <summary>The staff role word — a localized label for the known roles, otherwise the raw wire value (dash when
    /// absent).</summary>
    public static string RoleLabel(string? role, ILocalizer loc) =>
        role is "dev" or "owner" or "admin" or "captain" or "player" ? loc["Role_" + role] : (string.IsNullOrWhiteSpace(role) ? loc["Dash"] : role);

    /// <summary>The staff leaderboard — sorted by subscriptions personally created (most first, ties kept in the
    /// server's order since ordering is stable); a dash for a missing name and, for money-blind callers, a blank
    /// collected figure.</summary>
    public static IReadOnlyList<StaffItem> Staff(IReadOnlyList<StaffRow>? rows, bool money, ILocalizer loc)
        => (rows ?? Array.Empty<StaffRow>()).OrderByDescending(r => r.SubscriptionsCreated).Select(r => new StaffItem(
            string.IsNullOrWhiteSpace(r.User.Name) ? loc["Dash"] : r.User.Name,
            RoleLabel(r.User.Role, loc),
            Formatters.Number(r.SubscriptionsCreated),
            Formatters.Number(r.PlayersCreated),
            Formatters.Number(r.CoursesCreated),
            money ? (r.PaymentsCollected.HasValue ? Formatters.Money(r.PaymentsCollected, loc) : loc["Dash"]) : "")) // blank for non-financers
            .ToList();
}
