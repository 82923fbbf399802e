using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Overview;

/// <summary>
/// One aggregate's bar on the chart: the key it is ordered by, the label to show and the amount.
/// </summary>
public sealed record FinanceBar(FinanceKey Key, string Label, decimal Amount);

/// <summary>
/// One slice of the card spending chart: the card id, its name to show and the amount spent.
/// </summary>
public sealed record CardSlice(int CardId, string Name, decimal Value);

/// <summary>
/// The finance figures shared by the clients: the flattened totals, the chart bars and the
/// card spending slices.
/// </summary>
public static class FinanceMath
{
    /// <summary>
    /// Flatten the finance-totals envelope: each aggregate is a list whose sum sits in the
    /// first row, and a null or empty list is a zero. Null totals give the empty summary.
    /// </summary>
    public static FinanceSummary Flatten(FinanceTotals t) => t is null
        ? FinanceSummary.Empty
        : new(
            t.Subscription.GetValueOrDefault(),
            First(t.Sales), First(t.Purchase), First(t.Course), First(t.Debts),
            t.Profits.GetValueOrDefault());

    /// <summary>
    /// One bar per key of <see cref="ChartOrder"/>, labelled through the given lookup and
    /// valued from the summary.
    /// </summary>
    public static IReadOnlyList<FinanceBar> Bars(FinanceSummary summary, Func<FinanceKey, string> label)
        => [.. ChartOrder.Select(k => new FinanceBar(k, label(k), summary[k]))];

    /// <summary>
    /// One slice per row with a positive total, largest first. The name comes from the cards
    /// list; a card that is missing or has a blank name goes through the fallback.
    /// </summary>
    public static IReadOnlyList<CardSlice> Slices(
        IEnumerable<CardPurchase> rows, IEnumerable<Card> cards, Func<int, string> fallback)
    {
        // A later card with the same id overwrites an earlier name, so the last non-blank name
        // wins.
        var names = new Dictionary<int, string>();
        // Null cards or null rows are treated as empty, giving no names or no slices instead of
        // throwing.
        foreach (var c in cards ?? [])
        {
            // Blank names are skipped here so that those cards fall through to the fallback rather
            // than showing an empty label.
            if (!string.IsNullOrWhiteSpace(c.Name)) names[c.Id] = c.Name;
        }
        // Rows with a null, zero or negative total are dropped before ordering. The sort is
        // stable, so equal totals keep their input order, and duplicate card ids each give their
        // own slice.
        return [.. (rows ?? [])
            .Where(r => r.Total.GetValueOrDefault() > 0)
            .OrderByDescending(r => r.Total.GetValueOrDefault())
            .Select(r => new CardSlice(
                r.CardId,
                names.TryGetValue(r.CardId, out var n) ? n : fallback(r.CardId),
                r.Total.GetValueOrDefault()))];
    }

    /// <summary>
    /// Each aggregate's sum is read from the first row only, so any later rows are ignored; a null
    /// Total in that row also counts as zero.
    /// </summary>
    private static decimal First(List<SumRow>? rows)
        => rows is { Count: > 0 } ? rows[0].Total.GetValueOrDefault() : 0m;

    /// <summary>
    /// The order of the bars on the chart, left to right.
    /// </summary>
    public static readonly IReadOnlyList<FinanceKey> ChartOrder =
    [
        FinanceKey.Subscription, FinanceKey.Sales, FinanceKey.Purchase,
        FinanceKey.Course, FinanceKey.Debts,
    ];
}

/// <summary>
/// Display formatting for numbers, counts and money.
/// </summary>
public static class Formatters
{
    /// <summary>
    /// A whole number grouped with the invariant thousands separator.
    /// </summary>
    /// <returns>The grouped number; null renders as 0.</returns>
    public static string Number(decimal? value)
        => (value ?? 0m).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The same number, or the localized dash when there is no value.</summary>
    public static string Count(int? value, Localization.ILocalizer loc)
        => value is { } n ? Number(n) : loc["Dash"];

    /// <summary>
    /// The number followed by the localized currency; null renders as 0.
    /// </summary>
    public static string Money(decimal? value, Localization.ILocalizer loc)
        => Number(value) + " " + loc["Currency"];
}
